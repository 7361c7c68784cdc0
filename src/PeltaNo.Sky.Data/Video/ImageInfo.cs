/*
 * Groups the state for one video source: the WPF Image controls that show it, its D3DImage, its
 * renderer and the Started and CaptureNextFrame flags. Setting Renderer disposes the previous
 * renderer, and assigning the same instance again does nothing. SetImageSource points every
 * registered Image at one shared source.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Interop;
using PeltaNo.Sky.Domain.Services;

namespace PeltaNo.Sky.Data.Video
{
    public class ImageInfo
    {
        public IList<Image> Images { get; set; }
        public VideoSource Source { get; set; }
        private DirectX9Renderer _renderer;
        public DirectX9Renderer Renderer
        {
            get
            {
                return _renderer;
            }
            set
            {
                if (_renderer == value)
                {
                    return;
                }
                // The new renderer is stored before the old one is disposed, so the property never
                // returns a disposed renderer.
                var old = _renderer;
                _renderer = value;
                if (old != null)
                {
                    old.Dispose();
                }
            }
        }
        public D3DImage Di { get; set; }
        public bool Started { get; set; }
        public bool CaptureNextFrame { get; set; }

        public ImageInfo()
        {
            this.Images = new List<Image>();
        }

        public void SetImageSource(System.Windows.Media.ImageSource newSource)
        {
            Images.ToList().ForEach(i => i.Source = newSource);
        }

        public override string ToString()
        {
            return Source.ToString();
        }
    }
}
