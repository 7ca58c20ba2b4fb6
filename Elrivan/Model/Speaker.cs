/*
 * Holds a speaker's data for binding, with a Photo property that fills itself in from the
 * controller's picture manager.
 */
using System;
using System.ComponentModel;
using System.Windows.Media.Imaging;
using Elrivan.Ux.Controls;


namespace Elrivan.Ux.Model
{
    public class Speaker : INotifyPropertyChanged
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Bio { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }

        public BitmapImage cachedImage;
        public BitmapImage Photo
        {
            get
            {
                // Once an image is cached it is returned directly; until then each read starts an
                // asynchronous load and returns the fast-loaded picture, which is not cached.
                if (this.cachedImage != null)
                    return this.cachedImage;

                Controller.Instance.PictureManager.LoadPictureAsync(
                    this, 
                    (b) =>
                    {
                        // Goes through the setter so the loaded image is cached and
                        // PropertyChanged for Photo tells bindings to read again.
                        this.Photo = b;
                    });

                return Controller.Instance.PictureManager.LoadPictureFast(this);
            }
            set
            {
                if (this.cachedImage != value)
                {
                    this.cachedImage = value;
                    if (this.PropertyChanged != null)
                        this.PropertyChanged(this, new PropertyChangedEventArgs("Photo"));
                }
            }
        }

        /// <summary>
        /// Concatenation treats null as empty, so FirstName X with no LastName gives "X " here and
        /// "X-" for Key.
        /// </summary>
        public string DisplayName { get { return this.FirstName + " " + this.LastName; } }
        public string Key { get { return this.FirstName + "-" + this.LastName; } }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
