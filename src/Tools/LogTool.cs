/*
 * Creates the single log4net logger that the gateway shares, once, when LogTool is first used.
 * CreateLog looks up the entry assembly: if there is one, it gets a logger named after that
 * assembly and then loads log4net settings from the application's configuration file; if there is
 * none, it falls back to NullLog, which accepts every ILog call and discards it. Callers reach the
 * logger only through LogTool.Instance.
 */
using System;
using System.Diagnostics;
using log4net;
using log4net.Config;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace SelraNia.EmailGateway.Logic.Tools
{
  /// <summary>
  /// An ILog that does nothing, so logging calls succeed without output when no real logger can be
  /// set up.
  /// </summary>
  class NullLog : ILog
  {
    /// <summary>
    /// Returns null rather than an underlying logger, so code that reads Logger directly must
    /// handle null.
    /// </summary>
    public log4net.Core.ILogger Logger { get { return null; } }

    public void Debug(object message) { }

    public void Debug(Object message, Exception exception) { }

    public void DebugFormat(string format, params object[] args) { }

    public void DebugFormat(IFormatProvider provider, string format, params object[] args) { }

    public void DebugFormat(string format, object arg0) { }

    public void DebugFormat(string format, object arg0, object arg1) { }

    public void DebugFormat(string format, object arg0, object arg1, object arg2) { }

    public void Error(object message) { }

    public void Error(Object message, Exception exception) { }

    public void ErrorFormat(string format, params object[] args) { }

    public void ErrorFormat(IFormatProvider provider, string format, params object[] args) { }

    public void ErrorFormat(string format, object arg0) { }

    public void ErrorFormat(string format, object arg0, object arg1) { }

    public void ErrorFormat(string format, object arg0, object arg1, object arg2) { }

    public void Fatal(object message) { }

    public void Fatal(Object message, Exception exception) { }

    public void FatalFormat(string format, params object[] args) { }

    public void FatalFormat(IFormatProvider provider, string format, params object[] args) { }

    public void FatalFormat(string format, object arg0) { }

    public void FatalFormat(string format, object arg0, object arg1) { }

    public void FatalFormat(string format, object arg0, object arg1, object arg2) { }

    public void Info(object message) { }

    public void Info(Object message, Exception exception) { }

    public void InfoFormat(string format, params object[] args) { }

    public void InfoFormat(IFormatProvider provider, string format, params object[] args) { }

    public void InfoFormat(string format, object arg0) { }

    public void InfoFormat(string format, object arg0, object arg1) { }

    public void InfoFormat(string format, object arg0, object arg1, object arg2) { }

    /// <summary>
    /// These get-only auto-properties are never assigned, so each one always reports false and
    /// callers that check them skip building log messages.
    /// </summary>
    public bool IsDebugEnabled { get; }

    public bool IsErrorEnabled { get; }

    public bool IsFatalEnabled { get; }

    public bool IsInfoEnabled { get; }

    public bool IsWarnEnabled { get; }

    public void Warn(object message) { }

    public void Warn(Object message, Exception exception) { }

    public void WarnFormat(string format, params object[] args) { }

    public void WarnFormat(IFormatProvider provider, string format, params object[] args) { }

    public void WarnFormat(string format, object arg0) { }

    public void WarnFormat(string format, object arg0, object arg1) { }

    public void WarnFormat(string format, object arg0, object arg1, object arg2) { }
  }

  /*
   * Class: LogTool
   * 
   * A static class that provides direct access to the log4net library.
   */
  public class LogTool
  {
    /*
     * Field: instance
     * 
     * Hold a single <ILog> instance that is used throughout the application.
     */
    private static readonly ILog instance = CreateLog();

    /*
     * Property: Instance
     * 
     * The single <ILog> instance used throughout the application.
     */
    public static ILog Instance
    {
      // Tells the debugger to step over this getter.
      [DebuggerNonUserCode]
      get { return instance; }
    }

    private static ILog CreateLog()
    {
      ILog log;
      // GetEntryAssembly returns null when the process was started from unmanaged code, and that
      // case takes the NullLog branch.
      var assembly = Assembly.GetEntryAssembly();
      if (assembly == null)
      {
        log = new NullLog();
      }
      else
      {
        log = LogManager.GetLogger(assembly.GetName().Name);
        // Configure runs after GetLogger but still affects the logger already returned, because
        // both use the same default log4net repository.
        XmlConfigurator.Configure();
      }
      return log;
    }
  }
}
