/*
 * Empty view model whose behaviour comes only from ViewModelBase.
 */
using Buzzer.Model;
using Buzzer.Views;

namespace Buzzer.ViewModels
{
    internal class AdvancedModeOptionsViewModel : ViewModelBase
    {
        public AdvancedModeOptionsViewModel()
        {
        }
    }
}
