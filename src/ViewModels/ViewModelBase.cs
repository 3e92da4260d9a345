/*
 * Raises PropertyChanged under the calling member's name through a private helper, which only
 * members of this class itself can call.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Buzzer.ViewModels
{
    internal class ViewModelBase : INotifyPropertyChanged
    {

        #region Interface

        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
