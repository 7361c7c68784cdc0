using System;

namespace PeltaNo.Sky.Presentation.Services
{
    /// <summary>
    /// A view model that asks for its window to be closed.
    /// </summary>
    public interface IRequestClose
    {
        event EventHandler RequestClose;
    }
}
