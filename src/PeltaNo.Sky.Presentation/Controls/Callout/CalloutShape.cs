using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace PeltaNo.Sky.Presentation.Controls.Callout
{
	/// <summary>
	/// Box with a pointer on its left edge, stretched behind a popup menu's content.
	/// </summary>
	public class CalloutShape : Shape
	{
		public CalloutShape()
		{
			Stretch = Stretch.Fill;
			Fill = Brushes.White;
			Stroke = Brushes.Gray;
			StrokeThickness = 1;
		}

		protected override Geometry DefiningGeometry
		{
			get { return Geometry.Parse("M 8,0 L 100,0 L 100,100 L 8,100 L 8,55 L 0,50 L 8,45 Z"); }
		}
	}
}
