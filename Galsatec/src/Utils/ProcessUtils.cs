/*
 * Launches external programs in three ways: Execute hands a file, URL or command to the shell and
 * returns at once, optionally watching for exit on a background thread; StartProcess runs a
 * program hidden and blocks until its exit code is known; RunScript feeds a script to CMD.EXE over
 * standard input in the background and reports exit code, output and errors to a callback.
 * RunProcessAsync does the script work, waiting for process exit and the end of both output
 * streams, or killing the process once the timeout passes. Event scripts get a running number so
 * their log lines can be told apart.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Galsatec.Logging;
using Galsatec.Settings;
using Galsatec.Managers.Process;

namespace Galsatec.Utils
{
  internal class ProcessUtils
  {
    #region Process Launching

    static public bool StartBrowserWithUrl( string url, Action onExit = null )
    {
      Logger.i( "Start[Browser] Opening url " + url );
      // Opens the URL through the shell, so the system's default handler for its scheme is used.
      return Execute( url, onExit: onExit );
    }

    static public bool StartExplorerWithGalsatecDrive()
    {
      Logger.i( "Start[GalsatecDrive] Path " + Configuration.DriveLetter );
      return Execute( "explorer.exe", Configuration.DriveLetter );
    }

    static public void StartExplorerWithSelectedFile( string fileName )
    {
      Logger.i( "Start[Explorer] Select " + fileName );
      // The path is quoted after /select, so a file name with spaces reaches Explorer as one
      // argument.
      _ = Execute( "explorer.exe", "/select,\"" + fileName + "\"" );
    }

    static public void OpenWithExplorer( string fileName )
    {
      Logger.i( "Start[Explorer] Open " + fileName );
      _ = Execute( "explorer.exe", fileName );
    }

    static public int StartProcess( string program, string args )
    {
      try
      {
        // Output and error are redirected and read asynchronously with no handlers attached, so
        // their text is discarded.
        var processStartInfo = new ProcessStartInfo {
          FileName = program,
          Arguments = args,
          RedirectStandardOutput = true,
          RedirectStandardError = true,
          UseShellExecute = false,
          CreateNoWindow = true,
          WindowStyle    = ProcessWindowStyle.Hidden
        };

        var process = new Process {
          StartInfo = processStartInfo,
          EnableRaisingEvents = true
        };

        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Blocks the calling thread until the program exits; -1 is returned on a launch failure,
        // which cannot be told apart from a program that itself exits with -1.
        process.WaitForExit();

        return process.ExitCode;

      } catch( Exception e )
      {
        Logger.e( $"Failed to StartProcess('{program}', '{args}'). Reason:{e.Message}" );
        return -1;
      }
    }

    static public bool Execute( string program, string args = null, Action onExit = null )
    {
      try
      {
        var processStartInfo = new ProcessStartInfo {
          FileName = program,
          Arguments = args,
          UseShellExecute = true
        };        

        // Process.Start returns null when no new process was started, for example when an existing
        // process is reused; that case is reported as a failure.
        var process = Process.Start( processStartInfo ) ?? throw new Exception( "No new process was started." );

        if( null != onExit )
        {
          // The exit watcher runs on a background thread, so onExit is called there and not on the
          // caller's thread.
          ThreadUtils.RunActionInBackground( () =>
          {
            process.WaitForExit();
            Logger.i( $"Execute[Process] {System.IO.Path.GetFileName(program)} - Exit Code {process.ExitCode}" );
            onExit?.Invoke();
          } );
        }
        
        return true;

      } catch( Exception e )
      {
        Logger.e( $"Execute[Process] Failed to launch '{program}'. Reason:\n{e}" );
        return false;
      }
    }

    static public bool IsOfficeApplicationForPid( int? processId )
    {
      var processName = ProcessInfoManager.ProcessNameForPid( processId );
      // A pid with no known process name is never an Office application; otherwise the name is
      // matched against the configured application pattern.
      return ( null == processName ) ? false : SystemSettings.Documents.Office.Regexes.Applications.IsMatch( processName );
    }
    // Cmd

    static long ScriptNumber { get; set; }
    
    static public void RunEventScript( string eventName, string scriptText )
    {
      // The number is taken before the empty-script check, so skipped events still use up a
      // number.
      var scriptNumber = ScriptNumber++;
      if( string.IsNullOrWhiteSpace( scriptText ) )
      {
        Logger.i( $"Script[#{scriptNumber}-{eventName}] There is no script configured" );
        return;
      }

      Logger.i( $"Script[#{scriptNumber}-{eventName}] Executing Script" );

      // Each event script gets one minute; a null exit code in the callback marks a timeout,
      // logged as Timed-Out.
      RunScript( scriptText, TimeSpan.FromMinutes( 1 ),
        ( exitCode, stdout, stderr ) =>
        {
          if( ! string.IsNullOrEmpty( stdout ) )
          {
            Logger.i( $"Script[#{scriptNumber}-{eventName}] Output:\n{stdout}" );
          }

          if( ! string.IsNullOrEmpty( stderr ) )
          {
            Logger.w( $"Script[#{scriptNumber}-{eventName}] Errors:\n{stderr}" );
          }

          string resultStr = ( ! exitCode.HasValue )
            ? "*** Timed-Out ***"
            : $"{exitCode.Value}";
          Logger.i( $"Script[#{scriptNumber}-{eventName}] Finished with Result: {resultStr}" );
        }
      );
    }
    
    static public void RunScript( string scriptText, TimeSpan timeout, ExecuteScriptCallback? callback )
    {
      // Returns immediately; the script runs on a background thread and the callback is invoked
      // there once it finishes or times out.
      ThreadUtils.RunActionInBackground(
        async () =>
        {
          // CMD.EXE is started with no arguments, so it reads the script text as commands from
          // standard input.
          var processStartInfo = new ProcessStartInfo( "CMD.EXE" ) {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
          };

          var result = await RunProcessAsync( processStartInfo, scriptText, (int)( timeout.TotalMilliseconds ) );

          callback?.Invoke(
            status: result.ExitCode,
            stdout: result.StdOut,
            stderr: result.StdErr
          );
        }
      );
    }
    

    #region Private
    static async Task<ScriptResult> RunProcessAsync( ProcessStartInfo startInfo, string stdIn = null, int? timeoutMs = null ) 
    {
      var result = new ScriptResult();

      // Standard input is redirected only when there is text to send.
      if( ! string.IsNullOrWhiteSpace( stdIn ) )
      {
        startInfo.RedirectStandardInput = true;
      }
      
      using( var process = new Process() { StartInfo = startInfo, EnableRaisingEvents = true } )
      {
        var handlers = new List<Task>();

        // Exit Events

        var processExitEvent = new TaskCompletionSource<object>();
        // Completion needs up to three signals: the Exited event, which fires because
        // EnableRaisingEvents is set, and the null line that ends each redirected stream, so
        // output is complete before the exit code is read.
        process.Exited += (sender, args) => processExitEvent.TrySetResult( true );
        handlers.Add( processExitEvent.Task );

        // Std Output

        var stdOutBuilder = new StringBuilder();
        if( process.StartInfo.RedirectStandardOutput )
        {
          var stdOutCloseEvent = new TaskCompletionSource<bool>();
          process.OutputDataReceived += ( s, e ) =>
          {
            if( null == e.Data ) { stdOutCloseEvent.TrySetResult( true ); return; }
            stdOutBuilder.Append( e.Data ).AppendLine();
          };
          handlers.Add( stdOutCloseEvent.Task );
        }
        
        // Std Error

        var stdErrBuilder = new StringBuilder();
        if( process.StartInfo.RedirectStandardError )
        {
          var stdErrCloseEvent = new TaskCompletionSource<bool>();
          process.ErrorDataReceived += ( s, e ) =>
          {
            if( null == e.Data ) { stdErrCloseEvent.TrySetResult( true ); return; }
            stdErrBuilder.Append( e.Data ).AppendLine();
          };
          handlers.Add( stdErrCloseEvent.Task );
        }

        // Start & Wait

        if( ! process.Start() )
        {
          result.ExitCode = process.ExitCode;
          return result;
        }

        if( process.StartInfo.RedirectStandardInput )
        {
          // Disposing the writer closes standard input, which lets CMD.EXE reach end of input and
          // exit; the extra newline ends the last command.
          using( var sw = process.StandardInput )
          {
            sw.Write( stdIn );
            sw.WriteLine();
          }
        }

        if( process.StartInfo.RedirectStandardOutput ) { process.BeginOutputReadLine(); }
        if( process.StartInfo.RedirectStandardError ) { process.BeginErrorReadLine(); }

        var processCompletionTask = Task.WhenAll( handlers );
        // Races the combined completion task against the timeout delay; without a timeout only
        // completion is awaited.
        if( processCompletionTask == await ( timeoutMs.HasValue ? Task.WhenAny( Task.Delay( timeoutMs.Value ), processCompletionTask ) : Task.WhenAny( processCompletionTask ) ).ConfigureAwait( false ) )
        {
          result.ExitCode = process.ExitCode;

        } else
        {
          try
          {
            // On timeout the process is killed and ExitCode stays null, while the output gathered
            // so far is still returned.
            process.Kill();

          } catch { /* ignore */}
        }

        result.StdOut = stdOutBuilder.ToString();
        result.StdErr = stdErrBuilder.ToString();

      }

      return result;
    }

    #endregion

    #region ScriptResult

    private class ScriptResult
    {
      /// <summary>
      /// Null means no exit code was read, as after a timeout; the output strings default to empty
      /// rather than null.
      /// </summary>
      public int? ExitCode { get; set; }
      public string StdErr { get; set; } = "";
      public string StdOut { get; set; } = "";
    }

    #endregion

    #endregion
  }
}
