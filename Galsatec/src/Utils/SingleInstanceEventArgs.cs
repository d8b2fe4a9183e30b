using System;

namespace Galsatec.Utils;

/// <summary>
/// What another instance sent: a command-line argument, or an empty string for a plain poke.
/// </summary>
public class SingleInstanceEventArgs : EventArgs
{
    public string CommandLineArg { get; }

    public SingleInstanceEventArgs(string commandLineArg)
    {
        CommandLineArg = commandLineArg;
    }
}
