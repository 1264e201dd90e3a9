using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace CALVELIA.LanneNex.ViewModels
{
    /// <summary>
    /// Базовый класс с уведомлением об изменении свойств
    /// </summary>
    public class NotificationObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Уведомить об изменении свойства, заданного выражением () => Property
        /// </summary>
        protected void RaisePropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            var member = (MemberExpression)propertyExpression.Body;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(member.Member.Name));
        }
    }
}
