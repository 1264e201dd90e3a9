/*
 * Base for view models with an active flag: assigning IsActive goes through an overridable setter
 * that stores the value and raises a change notification only when the value actually differs.
 */
using System;
using System.Linq.Expressions;

namespace CALVELIA.LanneNex.ViewModels
{
    public abstract class ActivableViewModel : BaseViewModel
    {
        #region Fields

        private Boolean _isActive;

        #endregion Fields

        #region Properties

        public Boolean IsActive
        {
            get { return _isActive; }
            set { SetIsActive(value); }
        }

        #endregion Properties

        #region Methods
        /// <summary>
        /// Derived classes can override this to react to activation; the equality check keeps
        /// repeated assignments of the same value from notifying bindings again.
        /// </summary>
        protected virtual void SetIsActive(Boolean val)
        {
            if (val != _isActive)
            {
                _isActive = val; RaisePropertyChanged(() => IsActive);
            }
        }

        #endregion Methods
    }
}
