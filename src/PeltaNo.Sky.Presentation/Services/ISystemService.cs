using System.Collections.Generic;

namespace PeltaNo.Sky.Presentation.Services
{
    /// <summary>
    /// Facts about the machine, for error reports.
    /// </summary>
    public interface ISystemService
    {
        IEnumerable<VideoController> GetVideoControllers();
    }
}
