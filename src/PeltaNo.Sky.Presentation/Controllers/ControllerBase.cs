namespace PeltaNo.Sky.Presentation.Controllers
{
    /// <summary>
    /// Base of the controllers: the container registers every class in this namespace.
    /// </summary>
    public abstract class ControllerBase
    {
    }
}
