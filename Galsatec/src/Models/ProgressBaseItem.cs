/*
 * Provides the base for progress notifications shown as taskbar balloons. Each item takes a
 * unique, increasing identifier when it is built, and it tracks transferred bytes, a percentage
 * and a ProgressState. It raises PropertyChanged so bound views refresh. Byte and percentage
 * setters accept only larger values. Changing State can switch the balloon icon and the bar
 * colour, and once the item is finished its bar collapses and its message text turns black.
 * Equality, hashing and ordering all use the identifier alone.
 */
using Hardcodet.Wpf.TaskbarNotification;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Galsatec.Settings;
using Galsatec.Utils;

namespace Galsatec.Models
{
    public enum ProgressState
    {
        Waiting,
        Copying,
        Transferring,
        Complete,
        Failed,
        InUse,
        Aborted
    }

    public abstract class ProgressBaseItem : INotifyPropertyChanged, IComparable<ProgressBaseItem>
    {
        /// <summary>
        /// The last identifier that was issued
        /// </summary>
        private static ulong nextIdentifier = 0;
        /// <summary>
        /// Guards nextIdentifier, because ++ on a static field is not atomic across threads.
        /// </summary>
        private static object lockIndentifier = new object();

        /// <summary>
        /// Gets the next identifier for this item in a threadsafe manner
        /// </summary>
        /// <returns>The unique ulong for this item</returns>
        private static ulong GetNextIdentifier()
        {
            lock(lockIndentifier)
            {
                // The pre-increment means the first item gets identifier 1, and no item ever gets
                // 0.
                return ++nextIdentifier;
            }
        }

        #region private members
        private long _CurrentProgressInBytes;
        private int _ProgressPercent;
        private ProgressState _state;
        private BalloonIcon _Icon;
        #endregion

        #region public members

        /// <summary>
        /// Set only by the constructor and fixed for the item's lifetime.
        /// </summary>
        public bool HasProgressBar { get; private set; }

        /// <summary>
        /// Gets a visibility for the balloon progress bar, rules determined using the rules specified
        /// </summary>
        public Visibility ProgressVisibility
        {
            get
            {
                // An item without a bar never shows one; an item with a bar hides it once
                // IsFinished becomes true.
                if (!HasProgressBar || IsFinished)
                {
                    return Visibility.Collapsed;
                }

                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Gets the colour of the message text, depending on whether the progress bar is visible
        /// </summary>
        public Brush MessageColor
        {
            get
            {
                // The text is white while the bar is visible and black otherwise.
                return ProgressVisibility != Visibility.Visible ? Brushes.Black : Brushes.White;
            }
        }

        /// <summary>
        /// Gets or sets the length of the item of interest in bytes
        /// </summary>
        public long LengthInBytes { get; set; }

        /// <summary>
        /// Gets or sets the current file progress in bytes
        /// </summary>
        public long CurrentProgressInBytes
        {
            get
            {
                return _CurrentProgressInBytes;
            }
            set
            {
                // Values equal to or below the current one are ignored, so the stored progress
                // never moves backwards.
                if (value > _CurrentProgressInBytes)
                {
                    _CurrentProgressInBytes = value;
                    // For example, 250 of 1000 bytes gives (int)(25000d / 1000) = 25, and the
                    // clamp keeps the result within 0 to 100.
                    ProgressPercent = MathUtils.Clamp((int)(CurrentProgressInBytes * 100d / LengthInBytes), 0, 100);
                }
            }
        }

        /// <summary>
        /// Gets or sets the current progress percentage
        /// </summary>
        public int ProgressPercent
        {
            get
            {
                return _ProgressPercent;
            }
            set
            {
                // Only increases are stored and announced; Message is announced as well because
                // its text comes from ToString.
                if (value > _ProgressPercent)
                {
                    _ProgressPercent = value;
                    NotifyPropertyChanged("Message");
                    NotifyPropertyChanged("ProgressPercent");
                }

            }
        }
        public ProgressState State
        {
            get
            {
                return _state;
            }
            set
            {
                // Setting the current state again does nothing: the icon stays the same and no
                // notification is raised.
                if (_state != value)
                {
                    _state = value;

                    // Only Failed, Aborted and InUse change the icon; every other state keeps the
                    // icon the item already has.
                    if (_state == ProgressState.Failed)
                    {
                        Icon = BalloonIcon.Error;
                    }
                    else if (_state == ProgressState.Aborted)
                    {
                        Icon = BalloonIcon.Warning;
                    }
                    else if (_state == ProgressState.InUse)
                    {
                        Icon = BalloonIcon.Warning;
                    }
                    NotifyPropertyChanged("Message");
                    NotifyPropertyChanged("ProgressBarColor");
                    // Visibility and text colour are announced again only when the new state is a
                    // finished one.
                    if (IsFinished)
                    {
                        NotifyPropertyChanged("MessageColor");
                        NotifyPropertyChanged("ProgressVisibility");
                    }
                }
            }
        }

        /// <summary>
        /// Built from ToString on every read, so a subclass sets this text by overriding ToString.
        /// </summary>
        public string Message { get => ToString(); }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Set once in the constructor from the shared counter and used for identity only.
        /// </summary>
        private ulong Identifier { get; set; }

        /// <summary>
        /// Creation time in UTC, set once in the constructor; HumanTime shows it relative to now.
        /// </summary>
        public DateTime Time { get; private set; }

        public Brush ProgressBarColor
        {
            get
            {
                // InUse and Aborted share the amber brush, and every other state, Complete and
                // Waiting included, uses blue.
                switch(State)
                {
                    case ProgressState.Failed:
                        return SystemSettings.Brushes.GalsatecRedBrush;
                    case ProgressState.InUse:
                    case ProgressState.Aborted:
                        return SystemSettings.Brushes.GalsatecAmberBrush;
                    default:
                        return SystemSettings.Brushes.GalsatecBlueBrush;
                }
            }
        }

        public BalloonIcon Icon
        {
            get
            {
                return _Icon;
            }
            protected set
            {
                if (value != _Icon)
                {
                    _Icon = value;
                    NotifyPropertyChanged("Icon");
                }
            }
        }

        public string HumanTime
        {
            get
            {
                return Time.TimeAgo();
            }
        }

        public bool IsFinished
        {
            get
            {
                // A canceled item counts as finished whatever its State is, while InUse does not
                // count as finished.
                return IsCanceled || State == ProgressState.Complete || State == ProgressState.Aborted || State == ProgressState.Failed;
            }
        }

        public bool IsCanceled { get; set; }

        /// <summary>
        /// CallerMemberName supplies the caller's name when none is given, but every call here
        /// passes a name explicitly.
        /// </summary>
        protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Time never changes; this only makes bindings read the relative HumanTime text again as
        /// the clock moves on.
        /// </summary>
        public void InvalidateTime()
        {
            NotifyPropertyChanged("HumanTime");
        }

        public ProgressBaseItem(BalloonIcon icon, bool hasProgressBar)
        {
            Identifier = GetNextIdentifier();
            Time = DateTime.UtcNow;
            Icon = icon;
            HasProgressBar = hasProgressBar;
            // An item without a bar starts Complete and is finished at once. An item with a bar
            // starts Waiting, which is already _state's default, so the setter sees no change and
            // raises nothing.
            State = hasProgressBar ? ProgressState.Waiting : ProgressState.Complete;
        }

        public override bool Equals(object obj)
        {
            // Any object that is not a ProgressBaseItem, null included, compares unequal.
            if (!(obj is ProgressBaseItem other)) { return false; }
            return Identifier == other.Identifier;
        }

        public override int GetHashCode()
        {
            return Identifier.GetHashCode();
        }

        public int CompareTo(ProgressBaseItem other)
        {
            if (other == null)
            {
                // A negative result places this item before a null other.
                return -1;
            }
            // Identifiers only increase, so sorting follows creation order.
            return Identifier.CompareTo(other.Identifier);
        }
    }
}
