/*
 * Declares the script result callback: a nullable exit status, standard output and standard error.
 */
namespace Galsatec.Utils
{
    public delegate void ExecuteScriptCallback(int? status, string stdout, string stderr);
}
