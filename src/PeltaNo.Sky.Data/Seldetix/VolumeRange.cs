/*
 * Range subtracts Minimum from Maximum: Minimum 10 and Maximum 90 give 80.
 */
namespace PeltaNo.Sky.Data.Seldetix
{
    internal struct VolumeRange
    {
        public int Minimum;
        public int Maximum;

        public int Range
        {
            get
            {
                return Maximum - Minimum;
            }
        }
    }
}
