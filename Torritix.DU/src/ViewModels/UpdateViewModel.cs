using Torritix.Clarity.MVVM;
using Torritix.Obviria.Logger;

namespace Torritix.DU.ViewModels
{
    /// <summary>
    /// The update view's state, named as one of UpdateView's visual states.
    /// </summary>
    public class UpdateViewModel : ViewModel
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(UpdateViewModel));

        private string _state;
        public string State
        {
            get
            {
                return _state;
            }
            private set
            {
                SetProperty(ref _state, value);
            }
        }

        /// <summary>
        /// Runs when the update view first loads: the view starts at Welcome.
        /// </summary>
        public void Initialize()
        {
            State = "Welcome";
            _logger.Info("UpdateViewModel Initialized");
        }
    }
}
