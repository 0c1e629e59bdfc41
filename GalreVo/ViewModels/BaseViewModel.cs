/*
 * Base class for the app's view models: it derives from ReactiveObject, offers empty lifecycle
 * hooks that subclasses override, and holds a shared IsBusy flag that notifies through both
 * ReactiveUI and a class-level PropertyChanged event.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ReactiveUI;

namespace GalreVo.ViewModels
{
    public class BaseViewModel : ReactiveObject
    {
        public virtual void OnActivated()
        {
        }

        public virtual void OnDeactivated()
        {
        }

        public virtual void OnOrientationChanged(bool isPortrait)
        {
        }

        /// <summary>
        /// Returns true by default, letting back navigation proceed unless a subclass returns
        /// otherwise.
        /// </summary>
        public virtual bool OnBackRequested()
        {
            return true;
        }

        public virtual void OnDestroy()
        {
        }

        private bool isBusy;
        public bool IsBusy
        {
            get { return isBusy;}
            // Notifies through ReactiveUI when the value changes, then always raises this class's
            // own PropertyChanged event as well.
            set { 
                this.RaiseAndSetIfChanged(ref isBusy, value);
                this.OnPropertyChanged("IsBusy");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Forwards to the ReactiveUI extension; CallerMemberName fills in the calling property's
        /// name.
        /// </summary>
        protected TRet RaiseAndSetIfChanged<TRet>(ref TRet backingField, TRet newValue, [CallerMemberName] string propertyName = null)
        {
            return IReactiveObjectExtensions.RaiseAndSetIfChanged(this, ref backingField, newValue, propertyName);
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "", string value = null)
        {
            // Returns without raising anything when no handler is subscribed.
            if (PropertyChanged == null) return;

            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
