/*
 * Combinable localisation flags: every value except None is a distinct power of two.
 */
using System;

namespace Galsatec.Managers.i18n
{
    [Flags]
    public enum LocaliseOptions
    {
        None = 0,
        AppendAreYouSure = 1,
        AppendPleaseContactYourSystemAdministrator = 2,
        AppendPleaseWait = 4,
        AppendReconnectingDrive = 8,
        WrapAfterFirstSentence = 16,
    }
}
