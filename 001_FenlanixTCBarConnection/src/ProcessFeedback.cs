/*
 * Keeps the TCBar passed to the constructor alongside a mic-mute flag.
 */
namespace FenlanixTCBar.Connection
{
    public partial class ProcessFeedback
    {
        /// <summary>
        /// Defaults to false.
        /// </summary>
        bool _micMute;
        private TCBar TcBar { get; set; }

        public ProcessFeedback(TCBar tcBar)
        {
            TcBar = tcBar;
        }
    }
}
