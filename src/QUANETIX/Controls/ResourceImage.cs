/*
 * An Image that loads its picture from a file named relative to the application base directory
 * each time ImageName changes. If loading fails, the exception and the path are written to the log
 * and Source stays as it was.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace QUANETIX.Controls
{
    internal class ResourceImage : Image
    {
        /// <summary>
        /// The default is null. propertyChanged runs on every change of the value and reloads the
        /// image.
        /// </summary>
        public static readonly DependencyProperty ImageNameProperty =
            DependencyProperty.Register("ImageName", typeof(string), typeof(ResourceImage), new UIPropertyMetadata(null, propertyChanged));

        public string ImageName
        {
            get { return (string)GetValue(ImageNameProperty); }
            set { SetValue(ImageNameProperty, value); }
        }

        private static void propertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as ResourceImage)?.updateImage();
        }

         private void updateImage()
        {
            string name = this.ImageName;
            // A null or empty name leaves the current Source untouched.
            if (!string.IsNullOrEmpty(name))
            {
                string curPath = string.Empty;
                try
                {
                    curPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, name);

                    BitmapImage logo = new BitmapImage(new Uri(curPath));
                    this.Source = logo;
                }
                catch (Exception exc)
                {
                    // curPath is still empty if Path.Combine threw, so the logged path shows how
                    // far the load got.
                    CML.AppLog.Write(exc);
                    CML.AppLog.Write("ResourceImage: " + curPath);
                }
            }
        }
    }
}
