/*
 * Models a tray balloon notification that carries a text message on top of the shared progress
 * item, passing the icon and a false flag to the base constructor. Changing Message raises a
 * "Message" property-changed notification, and ToString returns the message.
 */
using Hardcodet.Wpf.TaskbarNotification;
using System.Windows;
using Galsatec.Logging;
using Galsatec.Utils;
using System.Windows.Controls;
using Galsatec.Models;

namespace Galsatec.Components.Notifications
{
    public class NotificationItem : ProgressBaseItem
    {
        public string Message {
            get { return _Message; }
            set
            {
                _Message = value;
                NotifyPropertyChanged("Message");
            }
        }
        private string _Message = string.Empty;


        // =========================================================================
        // MARK: - Constructor Methods
        // =========================================================================

        public NotificationItem(BalloonIcon icon, string message)
            : base(icon, false)
        {
            // Assigns through the property rather than the field, so the change notification also
            // fires during construction.
            Message = message;
        }

        // =========================================================================
        // MARK: - Public Methods
        // =========================================================================

        public override string ToString()
        {
            return Message; 
        }

    }
}
