/*
 * Simulates a text-command instrument that reads characters from its input, cuts them into tokens,
 * dispatches each command to a registered handler and writes responses shaped as a "NAME" line,
 * optional "NAME data" lines and a "NAME END status" line. ServiceDevice is the per-call driver:
 * it builds a Timeslice running from the end of the last service to now, services asynchronous
 * events, then runs commands one at a time. A command whose handler returns InProgress or Blocked
 * is kept in _processingState and resumed as a continuation on a later pass or call. Abort
 * sequences are counted as input arrives in PreviewInputData, and PreviewCommand cancels every
 * other token while that count is positive, until the abort handler decrements it. Each completed
 * command's status is picked from its collected codes, errors first, then warnings, then others,
 * and errors are remembered as pending errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Brimerel.MIP.Reader.Simulator.Support;

namespace Brimerel.MIP.Reader.Simulator
{
  public abstract class BrimerelDevice : SimulatorDeviceBase
  {
    /// <summary>
    /// A one-character string of AbortCharacter, searched for both by PreviewInputData and by
    /// ParseNextToken, so the abort counting and the tokenizing always agree on what an abort is.
    /// </summary>
    public static readonly string AbortCommand = new string( AbortCharacter, 1 );


    public string DeviceName { get; set; }
    public string EmbeddedSoftwareVersion { get; set; }

    /// <summary>
    /// Minimum time between automatic saves after completed commands; with the default of zero,
    /// HasElapsed is true for any later moment, so every completed command saves a dirty
    /// configuration. Negative values are rejected.
    /// </summary>
    public TimeSpan AutoSaveConfigurationInterval
    {
      get { return _autoSaveConfigurationInterval; }
      set
      {
        if (value < TimeSpan.Zero)
          throw new ArgumentOutOfRangeException();
        _autoSaveConfigurationInterval = value;
      }
    }

    /// <summary>
    /// Caps how many completed commands ServiceDevice runs in one call; zero, the default, means no
    /// cap because IsMaxCountExceeded requires a positive maximum. With 3, the call returns right
    /// after the third completed command.
    /// </summary>
    public int MaxCommandsPerService
    {
      get { return _maxCommandsPerService; }
      set
      {
        if (value < 0)
          throw new ArgumentOutOfRangeException();
        _maxCommandsPerService = value;
      }
    }

    /// <summary>
    /// When true and no one-shot override is set, a command that reports any error-type code gets
    /// the default status instead: the first pending error, else 0. Its warnings and other codes
    /// are dropped too, and its errors are not stored as pending.
    /// </summary>
    public bool SuppressCommandErrors
    {
      get { return _suppressCommandErrors; }
      set { _suppressCommandErrors = value; }
    }


    /// <summary>
    /// The default registration holds the fallback delegates that
    /// GetCommandRegistrationWithDefaults merges into every lookup, and it is also what unknown
    /// command names receive.
    /// </summary>
    protected BrimerelDevice (int deviceType) : base(deviceType)
    {
      _defaultRegistration = CreateDefaultRegistration();
    }


    protected BrimerelDevice.DeviceInfo CurrentInfo
    {
      get { return _currentInfo; }
    }

    protected TimeSpan TickInterval
    {
      get { return _tickInterval; }
    }

    protected int TimerCount
    {
      get { return _timers.Length; }
    }

    /// <summary>
    /// True while at least one abort sequence seen by PreviewInputData has not yet been consumed by
    /// ProcessAbortCommand.
    /// </summary>
    protected bool IsAbortPending
    {
      get
      {
        if (_pendingAbortCount > 0)
          return true;
        else
          return false;
      }
    }

    /// <summary>
    /// A null value, the initial state, makes output lines end with carriage return plus line feed.
    /// </summary>
    protected string NewLine
    {
      get { return GetEffectiveNewLine( _newLine ); }
      set { _newLine = value; }
    }

    protected static string FormatInvariantCulture (string format, object[] args)
    {
      return String.Format( CultureInfo.InvariantCulture, format, args );
    }

    /// <summary>
    /// Builds a "{0} {1} ..." format for the item count and fills it invariantly, so { 1, 2.5 }
    /// gives "1 2.5" and an empty array gives an empty string.
    /// </summary>
    protected static string FormatList (object[] items)
    {
      return FormatInvariantCulture( GetGenericListFormatString( items.Length ), items );
    }

    protected static object[] ToObjectArray (System.Collections.IEnumerable source)
    {
      return source.Cast<object>().ToArray();
    }

    /// <summary>
    /// value counts units and ticksPerUnit is the number of 100-nanosecond ticks in one unit; for
    /// 250 ms, 250 × 10,000 = 2,500,000 ticks.
    /// </summary>
    protected static TimeSpan GetTimeSpan (long value, long ticksPerUnit)
    {
      return new TimeSpan( value * ticksPerUnit );
    }

    protected static TimeSpan GetTimeSpanFromMilliseconds (int value)
    {
      return GetTimeSpan( value, TimeSpan.TicksPerMillisecond );
    }

    protected static DateTime GetStartTime (DateTime endTime, TimeSpan duration)
    {
      return (endTime - duration);
    }

    protected static DateTime GetEndTime (DateTime startTime, TimeSpan duration)
    {
      return (startTime + duration);
    }

    protected static TimeSpan GetDuration (DateTime startTime, DateTime endTime)
    {
      return (endTime - startTime);
    }

    protected static TimeSpan GetMinDuration (TimeSpan valueA, TimeSpan valueB)
    {
      return valueA <= valueB ? valueA : valueB;
    }

    /// <summary>
    /// Rounds to the nearest 100-nanosecond tick with halves away from zero, so 3 ticks × 0.5 = 1.5
    /// becomes 2 ticks.
    /// </summary>
    protected static TimeSpan MultiplyDuration(TimeSpan value, decimal multiplier)
    {
      return new TimeSpan( (long) Math.Round( value.Ticks * multiplier, MidpointRounding.AwayFromZero ) );
    }

    /// <summary>
    /// Returns the ratio as a decimal, e.g. 15 ms / 10 ms = 1.5; a zero divisor throws
    /// DivideByZeroException.
    /// </summary>
    protected static decimal DivideDuration (TimeSpan value, TimeSpan divisor)
    {
      return (decimal) value.Ticks / divisor.Ticks;
    }

    protected static bool HasElapsed (TimeSpan duration, DateTime since, DateTime when)
    {
      DateTime whenElapsed;
      return HasElapsed( duration, since, when, out whenElapsed );
    }

    /// <summary>
    /// Reaching the due time exactly counts as elapsed: since 10:00:00 plus 5 s is due at 10:00:05,
    /// so a when of 10:00:05 returns true and whenElapsed is 10:00:05.
    /// </summary>
    protected static bool HasElapsed (TimeSpan duration, DateTime since, DateTime when, out DateTime whenElapsed)
    {
      whenElapsed = GetEndTime( since, duration );

      if (whenElapsed <= when)
        return true;
      else
        return false;
    }

    /// <summary>
    /// Turns a count of device ticks into time; at the default 10 ms tick, 100 ticks are 1 s.
    /// </summary>
    protected static TimeSpan ConvertToTimeSpan (ulong ticks, TimeSpan tickInterval)
    {
      return GetTimeSpan( (long) ticks, tickInterval.Ticks );
    }

    /// <summary>
    /// Integer division drops any partial tick: 1,005 ms at a 10 ms tick is 10,050,000 / 100,000 =
    /// 100 ticks. A zero tick interval throws DivideByZeroException.
    /// </summary>
    protected static ulong ConvertToTicks (TimeSpan duration, TimeSpan tickInterval)
    {
      return (ulong) (duration.Ticks / tickInterval.Ticks);
    }

    /// <summary>
    /// Fixed-point decoding: ConvertToDecimal(2050, 100) gives 20.5.
    /// </summary>
    protected static decimal ConvertToDecimal (uint value, int conversionFactor)
    {
      return (decimal) value / conversionFactor;
    }

    /// <summary>
    /// Fixed-point encoding with halves rounded away from zero: 20.505 × 100 = 2050.5 becomes 2051.
    /// </summary>
    protected static uint ConvertToInteger (decimal value, int conversionFactor)
    {
      return (uint) Math.Round( value * conversionFactor, MidpointRounding.AwayFromZero );
    }

    /// <summary>
    /// Reads the hex digits from last to first and appends four bits per digit, lowest bit first,
    /// so element i is bit i of the whole number. "1A" gives 'A' then '1', so bits 1, 3 and 4 are
    /// set (0x1A = 11010 binary). An empty string succeeds with an empty array; any non-hex
    /// character fails with null.
    /// </summary>
    protected static bool TryParseHexMask (string value, out bool[] bitArray)
    {
      char[] chars = value.ToCharArray();
      var collection = new List<bool>();

      for (int i = chars.Length - 1; i >= 0; i--)
      {
        bool[] chBits = ConvertHexCharToBitArray( chars[i] );

        if (chBits != null)
          collection.AddRange( chBits );
        else
        {
          bitArray = null;
          return false;
        }
      }

      bitArray = collection.ToArray();
      return true;
    }

    /// <summary>
    /// Requires exactly three dot-separated date parts and three colon-separated time parts, each 1
    /// to 4 characters, so seconds must be present. The exact format is built from the real part
    /// lengths: lengths 1, 2, 4 and 2, 2, 2 give "d.MM.yyyy HH:mm:ss". Any failure yields
    /// DateTime.MinValue.
    /// </summary>
    protected static bool TryParseDateTime (string dateString, string timeString, out DateTime result)
    {
      DateTime dt;
      string[] dateStringElements = dateString.Split( '.' );
      if (!ValidateElements( dateStringElements, 3, 1, 4 ))
      {
        result = DateTime.MinValue;
        return false;
      }

      string[] timeStringElements = timeString.Split( ':' );
      if (!ValidateElements( timeStringElements, 3, 1, 4 ))
      {
        result = DateTime.MinValue;
        return false;
      }

      string dateTimeString = GetDateTimeString( dateString, timeString );
      string dateTimeFormat = GetDateTimeFormat( dateStringElements, timeStringElements );

      if (!DateTime.TryParseExact(
        dateTimeString,
        dateTimeFormat,
        CultureInfo.InvariantCulture,
        DateTimeStyles.None,
        out dt
        ))
      {
        result = DateTime.MinValue;
        return false;
      }

      result = dt;
      return true;
    }

    /// <summary>
    /// Day first, then month and a four-digit year; the long form adds seconds to the time, the
    /// short form stops at minutes.
    /// </summary>
    protected static void GetFormattedDateTime (DateTime value, bool longTimeFormat, out string dateString, out string timeString)
    {
      string timeFormat;

      if (longTimeFormat)
        timeFormat = "HH:mm:ss";
      else
        timeFormat = "HH:mm";

      dateString = value.ToString( "dd.MM.yyyy", CultureInfo.InvariantCulture );
      timeString = value.ToString( timeFormat, CultureInfo.InvariantCulture );
    }

    /// <summary>
    /// Single-string form of the short layout, with minute precision and no seconds.
    /// </summary>
    protected static string FormatDateTime (DateTime value)
    {
      return value.ToString( "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture );
    }

    /// <summary>
    /// G6 keeps six significant digits, so 123.4567 prints as "123.457" and 1234567 switches to
    /// "1.23457E+06".
    /// </summary>
    protected static string FormatGenericFloatValue (float value)
    {
      return value.ToString( "G6", CultureInfo.InvariantCulture );
    }

    protected static string FormatMeasurementResult (float value)
    {
      return value.ToString( "G6", CultureInfo.InvariantCulture );
    }

    /// <summary>
    /// A saturated result is reported as 0 rather than its stored value.
    /// </summary>
    protected static double GetResultOutputValue (MeasurementResult result)
    {
      return result.Saturated ? 0 : result.Value;
    }

    protected static bool ValidateEmptyArguments (string[] args)
    {
      if (args.Length != 0)
        return false;

      return true;
    }

    /// <summary>
    /// CommandToken rejects an empty value, so length must be positive here.
    /// </summary>
    protected static CommandToken CreateCommandToken (string buffer, int startIndex, int length, TokenType tokenType, string tokenName)
    {
      return new CommandToken( buffer.Substring( startIndex, length ), tokenType, tokenName );
    }

    /// <summary>
    /// An abort is recognized only by the Special type together with AbortTokenName; a free-form
    /// line spelling the same name is not an abort.
    /// </summary>
    protected static bool IsAbortCommand (CommandToken token)
    {
      if (token.TokenType == TokenType.Special && token.TokenName == AbortTokenName)
        return true;

      return false;
    }

    /// <summary>
    /// Wraps the creator and context into iterative work; ProcessIterativeCommand then advances it
    /// one step per call through processingInfo.WorkIterator.
    /// </summary>
    protected static WorkIterator<Timeslice> CreateWorkIterator (WorkerCreator<Timeslice> creator, object context)
    {
      return new WorkIterator<Timeslice>( CreateIterativeWork( creator, context ), false );
    }

    protected static IterativeWork<Timeslice> CreateIterativeWork (WorkerCreator<Timeslice> creator, object context)
    {
      return new IterativeWork<Timeslice>( creator, context );
    }

    /// <summary>
    /// Each Start helper passes processingInfo as the child's context and a typed argument that the
    /// matching Create task casts back, so the argument type must match the cast there (TimeSpan
    /// here, DateTime, UserTimer and TimedTaskArgs in the others).
    /// </summary>
    protected static WorkStatus StartWaitDurationTask (WorkState<Timeslice> currentState, CommandProcessingInfo processingInfo, TimeSpan duration)
    {
      return currentState.StartChildTask(
        CreateWaitDurationTask,
        processingInfo,
        duration );
    }

    protected static WorkStatus StartWaitUntilTask (WorkState<Timeslice> currentState, CommandProcessingInfo processingInfo, DateTime endTime)
    {
      return currentState.StartChildTask(
        CreateWaitUntilTask,
        processingInfo,
        endTime );
    }

    /// <summary>
    /// taskInfo carries the child's bool result: true when the timer was not yet overdue when the
    /// task began checking it.
    /// </summary>
    protected static WorkStatus StartWaitTimerTask (WorkState<Timeslice> currentState, CommandProcessingInfo processingInfo, UserTimer timer, out TaskInfo<Timeslice, bool> taskInfo)
    {
      return currentState.StartChildTask<bool>(
        CreateWaitTimerTask,
        processingInfo,
        timer,
        out taskInfo );
    }

    /// <summary>
    /// The timed task first runs the given child task to completion and then waits out the rest of
    /// the duration measured from its own start, so it never finishes earlier than duration; its
    /// result says whether the child finished in time.
    /// </summary>
    protected static WorkStatus StartTimedTask (WorkState<Timeslice> currentState, CommandProcessingInfo processingInfo, TaskCreator<Timeslice> taskCreator, object taskArgs, TimeSpan duration, out TaskInfo<Timeslice, bool> taskInfo)
    {
      var timedTaskArgs = new TimedTaskArgs<Timeslice>( taskCreator, taskArgs, duration );
      return currentState.StartChildTask<bool>(
        CreateTimedTask,
        processingInfo,
        timedTaskArgs,
        out taskInfo );
    }

    /// <summary>
    /// The handler must have stored a WorkIterator in processingInfo before calling this; each call
    /// advances it by one step within the timeslice, and the three work states map one to one onto
    /// processor states.
    /// </summary>
    protected static CommandProcessorStatus ProcessIterativeCommand (CommandProcessingInfo processingInfo, Timeslice timeslice)
    {
      WorkStatus iterStatus = processingInfo.WorkIterator.Next( timeslice );

      switch (iterStatus)
      {
      case WorkStatus.InProgress:
        return CommandProcessorStatus.InProgress;

      case WorkStatus.Blocked:
        return CommandProcessorStatus.Blocked;

      case WorkStatus.Done:
        return CommandProcessorStatus.Complete;

      default:
        throw new NotImplementedException();
      }
    }

    /// <summary>
    /// A code is added only once and first-insertion order is kept, which matters because the END
    /// line reports the first code of the chosen group.
    /// </summary>
    protected static void SetStatusCode (CommandProcessingInfo processingInfo, int value)
    {
      List<int> list = processingInfo.StatusCodes;

      if (!list.Contains( value ))
        list.Add( value );
    }

    protected override void OnConfigurationLoaded ()
    {
      base.OnConfigurationLoaded();
      // After a load no save time is known, so the next completed command with dirty state saves
      // at once.
      _configurationLastSavedTime = null;
    }

    protected override void OnConfigurationSaved ()
    {
      base.OnConfigurationSaved();
      // Stamps the save in UTC, matching the DateTime.UtcNow that AutoSaveConfiguration compares
      // against.
      _configurationLastSavedTime = DateTime.UtcNow;
    }

    /// <summary>
    /// Inspect every non-trivial chunk of data before it is appended to the
    /// input buffer.
    /// </summary>
    protected override void PreviewInputData (string item)
    {
      base.PreviewInputData( item );

      // Counts every non-overlapping abort sequence in the chunk before it is buffered, so an
      // abort takes effect even while earlier commands are still queued or running; with a
      // one-character abort, two adjacent aborts count as 2.
      for (int i = 0; i < item.Length; )
      {
        int interruptionIndex = item.IndexOf( AbortCommand, i, StringComparison.Ordinal );

        if (interruptionIndex < 0)
          break;

        IncrementPendingAbortCount();
        i = interruptionIndex + AbortCommand.Length;
      }
    }

    /// <summary>
    /// Order matters: device info and the tick interval exist before ConfigureDevice registers
    /// commands, non-volatile state is set up before the default configuration is loaded, and
    /// CustomizeNonVolatileState runs after that load.
    /// </summary>
    protected override void InitializeDevice (int deviceType)
    {
      _currentInfo = CreateNewDeviceInfo( deviceType );
      _tickInterval = GetTickInterval( deviceType );
      ConfigureDevice( deviceType );
      InitializeNonVolatileState( deviceType );
      LoadDefaultConfiguration();
      CustomizeNonVolatileState( deviceType );
    }

    protected override void DeinitializeDevice ()
    {
    }

    /// <summary>
    /// Resets only run-time state: the input buffer, the simulated timeline starting at StartTime,
    /// any unfinished command, the clock, abort and error state. Timers are reset in place, so the
    /// count from CreateTimers is kept.
    /// </summary>
    protected override void InitializeState ()
    {
      _inputBuffer = string.Empty;
      _deviceState = CreateDeviceState( StartTime );
      _processingState = null;
      _internalClock = null;
      _pendingAbortCount = 0;
      _pendingErrors = null;
      InitializeTimers( _timers );
    }

    protected override void StartDevice ()
    {
    }

    protected override void StopDevice ()
    {
    }

    /// <summary>
    /// Each call processes the simulated time from UnservicedSince up to now. Blocked and
    /// NotProcessed use up the rest of the slice and stop; Complete counts the command, may
    /// auto-save and continues unless the cap is reached; InProgress loops again at once with the
    /// same slice.
    /// </summary>
    protected override bool ServiceDevice (CancellationToken cancellationToken)
    {
      int commandCount = 0;
      int maxCommandsPerService = MaxCommandsPerService;
      DeviceState deviceState = _deviceState;
      DateTime serviceTime = DateTime.UtcNow;

      deviceState.ServiceTime = serviceTime;

      // The Timeslice constructor throws ArgumentException if UnservicedSince is later than the
      // current UTC time.
      var timeslice = new Timeslice( deviceState.UnservicedSince, serviceTime );
      bool stop = false;

      for (;;)
      {
        cancellationToken.ThrowIfCancellationRequested();

        // Asynchronous events are serviced at the current point in the slice before each command
        // step, so they see the time the previous step advanced to.
        ServiceAsynchronousEvents( timeslice.CurrentTime );

        switch (TryProcessNextCommand( timeslice ))
        {
        case CommandStatus.Blocked:
          timeslice.WaitEnd();
          stop = true;
          // Each case jumps into the InProgress arm so that every outcome records how far the
          // slice has advanced before deciding whether to leave.
          goto case CommandStatus.InProgress;

        case CommandStatus.Complete:
          ++commandCount;

          if (IsMaxCountExceeded( commandCount, maxCommandsPerService ))
            stop = true;

          AutoSaveConfiguration();
          goto case CommandStatus.InProgress;

        case CommandStatus.NotProcessed:
          timeslice.WaitEnd();
          stop = true;
          goto case CommandStatus.InProgress;

        case CommandStatus.InProgress:
          deviceState.CurrentTime = timeslice.CurrentTime;

          if (stop)
            goto ExitLoop;
          else
            continue;

        default:
          throw new NotImplementedException();
        }
      }
      // When the loop stops because the cap was reached, CurrentTime can still be short of
      // serviceTime; starting the next slice there carries the unused time into the next call
      // instead of losing it.
      ExitLoop:

      deviceState.UnservicedSince = deviceState.CurrentTime;
      return true;
    }

    /// <summary>
    /// Override point for subclasses that need a derived DeviceInfo; CreateNewDeviceInfo fills it
    /// after creation.
    /// </summary>
    protected virtual BrimerelDevice.DeviceInfo CreateDeviceInfo (int deviceType)
    {
      return new DeviceInfo( deviceType );
    }

    /// <summary>
    /// DeviceType is fixed at construction; the other values come from InitializeDefaultDeviceInfo
    /// and are then replaced by any non-empty public DeviceName, EmbeddedSoftwareVersion or
    /// SerialNumber.
    /// </summary>
    protected class DeviceInfo {
      public DeviceInfo (int deviceType)
      {
        DeviceType = deviceType;
      }

      public int DeviceType { get; private set; }
      public string DeviceName { get; set; }
      public string EmbeddedSoftwareVersion { get; set; }
      public string SerialNumber { get; set; }
    }

    /// <summary>
    /// The returned interval is the unit used by ConvertToTicks, ConvertToTimeSpan and
    /// GetSystemTickCount; the base uses 10 ms.
    /// </summary>
    protected virtual TimeSpan GetTickInterval (int deviceType)
    {
      return DefaultTickInterval;
    }

    /// <summary>
    /// Overrides must call this base method: without the abort registration, abort tokens get the
    /// default processor, the pending abort count is never decremented, and every later command
    /// stays cancelled.
    /// </summary>
    protected virtual void ConfigureDevice (int deviceType)
    {
      RegisterCommand( AbortTokenName, null, null, ProcessAbortCommand, null );
    }

    protected virtual void InitializeNonVolatileState (int deviceType)
    {
    }

    protected virtual void CustomizeNonVolatileState (int deviceType)
    {
    }

    /// <summary>
    /// The base device has no memory model: reads return zero and writes are ignored unless a
    /// subclass overrides them.
    /// </summary>
    protected virtual byte ReadInternalMemoryByte (uint address)
    {
      return 0x00;
    }

    protected virtual ushort ReadInternalMemoryWord (uint address)
    {
      return 0;
    }

    protected virtual void WriteInternalMemoryByte (uint address, byte value)
    {
    }

    protected virtual void WriteInternalMemoryWord (uint address, ushort value)
    {
    }

    /// <summary>
    /// Tokens always start at index 0 of the buffer. A leading abort becomes a Special token of
    /// just that sequence; otherwise a line up to and including its first end-of-line character
    /// becomes a FreeForm token, unless an abort appears before it.
    /// </summary>
    protected virtual bool ParseNextToken (string buffer, out CommandToken token)
    {
      if (buffer.StartsWith( AbortCommand, StringComparison.Ordinal ))
      {
        token = CreateCommandToken( buffer, 0, AbortCommand.Length, TokenType.Special, AbortTokenName );
        return true;
      }

      // Only the first end-of-line character is taken, so "ABC\r\n" yields "ABC\r" and then "\n"
      // on its own; the lone "\n" trims to an empty command and completes with no output.
      int eolIndex = buffer.IndexOfAny( EndOfLineCharacters );

      if (eolIndex >= 0)
      {
        // The search covers positions 0 to eolIndex - 1 only; position 0 cannot match because a
        // leading abort was handled above, so a PartialInterrupted token is never empty and the
        // abort stays in the buffer for the next call.
        int abortIndex = buffer.IndexOf( AbortCommand, 0, eolIndex, StringComparison.Ordinal );

        if (abortIndex >= 0 && abortIndex < eolIndex)
          token = CreateCommandToken( buffer, 0, abortIndex, TokenType.PartialInterrupted, null );
        else
          token = CreateCommandToken( buffer, 0, eolIndex + 1, TokenType.FreeForm, null );
        return true;
      }

      {
        // Without a line end, text before an abort is cut off as an interrupted partial; with no
        // abort either, nothing is returned and the text waits in the buffer for more input.
        var abortIndex = buffer.IndexOf( AbortCommand, StringComparison.Ordinal );
        if (abortIndex >= 0)
        {
          token = CreateCommandToken(buffer, 0, abortIndex, TokenType.PartialInterrupted, null);
          return true;
        }
      }

      token = null;
      return false;
    }

    /// <summary>
    /// While any abort is pending, every non-abort token is cancelled, including continuations of a
    /// running command, so commands queued ahead of the abort and any unfinished command are
    /// dropped without output.
    /// </summary>
    protected virtual void PreviewCommand (
      OperationCancellationToken cancellationToken,
      CommandToken token,
      CommandInfo commandInfo,
      bool continuation
      )
    {
      if (IsAbortPending && !IsAbortCommand( token ))
        cancellationToken.Cancel = true;
    }

    /// <summary>
    /// On the first call this writes the "NAME" start line, runs the argument validator and, only
    /// if it passes, the command processor; later calls go to the continuation processor with no
    /// new start line. A blank line (empty name) completes with no output at all.
    /// </summary>
    protected virtual CommandProcessorStatus ProcessFreeFormCommandToken (
      CommandToken token,
      CommandRegistration registration,
      CommandInfo commandInfo,
      CommandProcessingInfo processingInfo,
      bool continuation,
      Timeslice timeslice
      )
    {
      CommandProcessorStatus processorStatus;

      if (continuation)
        processorStatus = registration.ContinuationProcessor( processingInfo, true, timeslice );
      else
      {
        if (string.IsNullOrEmpty( commandInfo.CommandName ))
          return CommandProcessorStatus.Complete;

        WriteResponseStart( commandInfo.CommandName );

        // When validation fails the processor is skipped but the END line is still written; with
        // no codes collected, it reports the first pending error or 0, unless a one-shot override
        // is set.
        if (registration.ArgumentPreValidator( commandInfo.Arguments ))
          processorStatus = registration.CommandProcessor( processingInfo, false, timeslice );
        else
          processorStatus = CommandProcessorStatus.Complete;
      }

      // The END line is written only on completion, after the status is chosen from the override
      // or the collected codes, so handlers write only data lines between start and end.
      if (processorStatus == CommandProcessorStatus.Complete)
      {
        bool overrideStatus;
        IEnumerable<int> nativeStatusCodes;
        IEnumerable<int> collection = GetStatusCodes( processingInfo, out overrideStatus );
        HandleCommandStatusCodes( collection, overrideStatus, out nativeStatusCodes );
        int commandStatus = GetSingleCommandStatusCode( nativeStatusCodes );
        WriteResponseEnd( commandInfo.CommandName, commandStatus );
      }

      return processorStatus;
    }

    /// <summary>
    /// Same flow as free-form commands, but with no argument validation and with the token's name
    /// used in the response lines.
    /// </summary>
    protected virtual CommandProcessorStatus ProcessSpecialCommandToken (
      CommandToken token,
      CommandRegistration registration,
      CommandProcessingInfo processingInfo,
      bool continuation,
      Timeslice timeslice
      )
    {
      CommandProcessorStatus processorStatus;

      if (continuation)
        processorStatus = registration.ContinuationProcessor( processingInfo, true, timeslice );
      else
      {
        WriteResponseStart( token.TokenName );
        processorStatus = registration.CommandProcessor( processingInfo, false, timeslice );
      }

      if (processorStatus == CommandProcessorStatus.Complete)
      {
        bool overrideStatus;
        IEnumerable<int> nativeStatusCodes;
        IEnumerable<int> collection = GetStatusCodes( processingInfo, out overrideStatus );
        HandleCommandStatusCodes( collection, overrideStatus, out nativeStatusCodes );
        int commandStatus = GetSingleCommandStatusCode( nativeStatusCodes );
        WriteResponseEnd( token.TokenName, commandStatus );
      }

      return processorStatus;
    }

    /// <summary>
    /// Partial and interrupted fragments produce no output in the base and complete at once;
    /// subclasses may override to react to them.
    /// </summary>
    protected virtual CommandProcessorStatus ProcessPartialCommandToken (CommandToken token, DateTime when)
    {
      switch (token.TokenType)
      {
      default:
        return CommandProcessorStatus.Complete;
      }
    }

    /// <summary>
    /// The base classifies every code as Other, so the first collected code is reported and nothing
    /// is ever stored as a pending error.
    /// </summary>
    protected virtual StatusCodeType GetStatusCodeType (int statusCode)
    {
      return StatusCodeType.Other;
    }

    protected TimeSpan ConvertToTimeSpan (ulong ticks)
    {
      return ConvertToTimeSpan( ticks, TickInterval );
    }

    protected ulong ConvertToTicks (TimeSpan duration)
    {
      return ConvertToTicks( duration, TickInterval );
    }

    /// <summary>
    /// Device uptime at when, in device ticks; at a 10 ms tick, 2.5 s of uptime gives 250.
    /// </summary>
    protected ulong GetSystemTickCount (DateTime when)
    {
      TimeSpan uptime = GetUptime( when );
      return ConvertToTicks( uptime );
    }

    /// <summary>
    /// Names are stored upper-cased, so lookups ignore case, and registering an existing name
    /// replaces it. Null delegates are allowed and are filled from the defaults at lookup time.
    /// </summary>
    protected void RegisterCommand (
      string name,
      ArgPreParser argumentPreParser,
      ArgPreValidator argumentPreValidator,
      CommandProcessor commandProcessor,
      CommandProcessor continuationProcessor
      )
    {
      string registrationName = GetRegistrationName( name );

      _commandRegistrations[registrationName] = CreateCommandRegistration(
        registrationName,
        argumentPreParser,
        argumentPreValidator,
        commandProcessor,
        continuationProcessor );
    }

    /// <summary>
    /// Returns the stored registration as is, possibly with null delegates, or null for an unknown
    /// name.
    /// </summary>
    protected CommandRegistration GetCommandRegistration (string name)
    {
      CommandRegistration registration;
      var registrationName = GetRegistrationName( name );

      if (_commandRegistrations.TryGetValue( registrationName, out registration ))
        return registration;
      else
        return null;
    }

    /// <summary>
    /// Never returns null: a known name gets a fresh merged copy on each call, and an unknown name
    /// gets the shared default registration, whose Name is null.
    /// </summary>
    protected CommandRegistration GetCommandRegistrationWithDefaults (string name)
    {
      CommandRegistration registration = GetCommandRegistration( name );

      if (registration != null)
        return CreateNewRegistrationWithDefaults( registration, _defaultRegistration );
      else
        return _defaultRegistration;
    }

    protected bool RemoveCommandHandler (string name)
    {
      var registrationName = GetRegistrationName( name );
      return _commandRegistrations.Remove( registrationName );
    }

    protected void ClearCommandHandlers ()
    {
      _commandRegistrations.Clear();
    }

    /// <summary>
    /// Atomically takes and clears the override, so a status set by SetNextCommandStatus applies to
    /// exactly one completed command.
    /// </summary>
    protected IEnumerable<int> GetNextCommandStatus ()
    {
      return Interlocked.Exchange( ref _nextCommandStatus, null );
    }

    protected void SetNextCommandStatus (IEnumerable<int> collection)
    {
      // The collection is copied into a new list, so later changes by the caller do not affect the
      // stored override.
      var update = new List<int>( collection );
      Interlocked.Exchange( ref _nextCommandStatus, update );
    }

    /// <summary>
    /// Input is read only when the existing buffer holds no complete token. If there is still none
    /// and partial commands are allowed, the whole remaining buffer becomes a Partial token and the
    /// buffer is emptied; TryProcessNextCommand passes false, so incomplete lines wait.
    /// </summary>
    protected bool TryReadCommand (bool allowPartialCommand, out CommandToken token)
    {
      string remainder;
      string buffer = _inputBuffer;

      if (TryGetNextToken( buffer, out token, out remainder ))
      {
        _inputBuffer = remainder;
        return true;
      }

      if (RefreshInputBuffer())
      {
        buffer = _inputBuffer;

        if (TryGetNextToken( buffer, out token, out remainder ))
        {
          _inputBuffer = remainder;
          return true;
        }
      }

      if (allowPartialCommand && buffer.Length > 0)
      {
        _inputBuffer = string.Empty;
        token = new CommandToken( buffer, TokenType.Partial );
        return true;
      }

      token = null;
      return false;
    }

    /// <summary>
    /// The clock advances with simulated time from the moment it was set: set to 12:00:00 at T, it
    /// reads 12:01:30 at T + 90 s. Until set it returns the fixed DefaultClockTime, which does not
    /// advance.
    /// </summary>
    protected DateTime GetInternalClock (DateTime when)
    {
      ClockInfo clock = _internalClock;

      if (clock != null)
      {
        TimeSpan duration = GetDuration( clock.Timestamp, when );
        return GetEndTime( clock.Value, duration );
      }
      else
      {
        return DefaultClockTime;
      }
    }

    protected void SetInternalClock (DateTime value, DateTime when)
    {
      _internalClock = new ClockInfo( value, when );
    }

    /// <summary>
    /// Pending errors are stored when a command reports error-type codes and stay until the next
    /// such report or an abort clears them; GetDefaultCommandStatus reports them for commands with
    /// no usable codes of their own.
    /// </summary>
    protected IEnumerable<int> GetPendingErrors ()
    {
      return _pendingErrors;
    }

    protected void SetPendingErrors (IEnumerable<int> collection)
    {
      _pendingErrors = new List<int>( collection );
    }

    protected void ClearPendingErrors ()
    {
      _pendingErrors = null;
    }

    /// <summary>
    /// Every output line goes through here, so NewLine ends every response line.
    /// </summary>
    protected void WriteResponseLine (string response)
    {
      string outputData = FormatWithNewLine( response );
      WriteOutputData( outputData );
    }

    protected void WriteEmptyResponse (string commandName, int statusCode)
    {
      string responseData = FormatResponseStart( commandName );
      WriteResponseLine( responseData );
      responseData = FormatResponseEnd( commandName, statusCode );
      WriteResponseLine( responseData );
    }

    /// <summary>
    /// WriteResponse("GET", { "1", "2" }, 0) writes "GET", "GET 1", "GET 2" and "GET END 0", each
    /// on its own line.
    /// </summary>
    protected void WriteResponse (string commandName, string[] dataContent, int statusCode)
    {
      string responseData = FormatResponseStart( commandName );
      WriteResponseLine( responseData );

      foreach (string dataItem in dataContent)
      {
        responseData = FormatResponseData( commandName, dataItem );
        WriteResponseLine( responseData );
      }

      responseData = FormatResponseEnd( commandName, statusCode );
      WriteResponseLine( responseData );
    }

    protected void WriteResponseStart (string commandName)
    {
      string responseData = FormatResponseStart( commandName );
      WriteResponseLine( responseData );
    }

    protected void WriteResponseData (string commandName, string dataContent)
    {
      string responseData = FormatResponseData( commandName, dataContent );
      WriteResponseLine( responseData );
    }

    protected void WriteResponseData (string commandName, string[] items)
    {
      string responseData = FormatResponseData( commandName, items );
      WriteResponseLine( responseData );
    }

    protected void WriteResponseEnd (string commandName, int statusCode)
    {
      string responseData = FormatResponseEnd( commandName, statusCode );
      WriteResponseLine( responseData );
    }

    /// <summary>
    /// One line holding the name and its space-separated items, or the name alone when items is
    /// null or empty; there is no END line.
    /// </summary>
    protected void WriteAsyncResponse (string responseName, string[] items)
    {
      string responseData = FormatAsyncResponse( responseName, items );
      WriteResponseLine( responseData );
    }

    /// <summary>
    /// The count is changed atomically, and IsAbortPending reads it to decide whether to cancel
    /// commands.
    /// </summary>
    protected int IncrementPendingAbortCount ()
    {
      return Interlocked.Increment( ref _pendingAbortCount );
    }

    protected int DecrementPendingAbortCount ()
    {
      return Interlocked.Decrement( ref _pendingAbortCount );
    }

    /// <summary>
    /// Replaces the timer array with count fresh timers; valid indexes are then 0 to count - 1, as
    /// IsValidTimer checks, and other indexes throw IndexOutOfRangeException in SetTimer,
    /// ClearTimer and GetTimerStatus.
    /// </summary>
    protected void CreateTimers (int count)
    {
      var newArray = new TimerInfo[count];
      InitializeTimers( newArray );
      _timers = newArray;
    }

    protected void SetTimer (int index, DateTime when, TimeSpan duration)
    {
      _timers[index] = new TimerInfo( when, duration );
    }

    protected void ClearTimer (int index)
    {
      _timers[index] = new TimerInfo();
    }

    protected bool IsValidTimer (int index)
    {
      if (index >= 0 && index < _timers.Length)
        return true;
      else
        return false;
    }

    protected bool IsTimerExpired (int index, DateTime when, out TimeSpan remainingDuration)
    {
      bool hasExpired;
      DateTime expirationTime;
      GetTimerStatus( index, when, out hasExpired, out remainingDuration, out expirationTime );
      return hasExpired;
    }

    /// <summary>
    /// A timer started at 10:00:00 for 30 s has 10 s remaining at 10:00:20 and is expired only
    /// after 10:00:30; at exactly 10:00:30 the remaining time is zero but it is not expired. A
    /// cleared timer counts as expired at any time after DateTime.MinValue.
    /// </summary>
    protected void GetTimerStatus (int index, DateTime when, out bool hasExpired, out TimeSpan remainingDuration, out DateTime expirationTime)
    {
      TimerInfo timer = _timers[index];
      expirationTime = GetEndTime( timer.StartTime, timer.Duration );
      TimeSpan remaining = GetDuration( when, expirationTime );

      if (remaining >= TimeSpan.Zero)
      {
        hasExpired = false;
        remainingDuration = remaining;
      }
      else
      {
        hasExpired = true;
        remainingDuration = TimeSpan.Zero;
      }
    }

    /// <summary>
    /// UnservicedSince is where the next service call's slice begins, and CurrentTime is how far
    /// command processing has advanced within the current slice.
    /// </summary>
    private class DeviceState
    {
      public DeviceState ()
      {
      }

      public DateTime UnservicedSince { get; set; }
      public DateTime ServiceTime { get; set; }
      public DateTime CurrentTime { get; set; }
    }

    /// <summary>
    /// Pairs a clock value with the simulated moment it was set, so GetInternalClock can add the
    /// time elapsed since then.
    /// </summary>
    private class ClockInfo
    {
      public readonly DateTime Value;
      public readonly DateTime Timestamp;

      public ClockInfo (DateTime value, DateTime timestamp)
      {
        Value = value;
        Timestamp = timestamp;
      }
    }

    /// <summary>
    /// The parameterless form (MinValue start, zero duration) is what InitializeTimers and
    /// ClearTimer use for an unused timer.
    /// </summary>
    private class TimerInfo
    {
      public readonly DateTime StartTime;
      public readonly TimeSpan Duration;

      public TimerInfo () : this( DateTime.MinValue, TimeSpan.Zero )
      {
      }

      public TimerInfo (DateTime startTime, TimeSpan duration)
      {
        StartTime = startTime;
        Duration = duration;
      }
    }

    protected class CommandToken
    {
      public CommandToken (string value, TokenType tokenType)
        : this( value, tokenType, null )
      {
      }

      /// <summary>
      /// Value must be non-empty, and a Special token must carry a name, since dispatch and abort
      /// detection look it up by that name.
      /// </summary>
      public CommandToken (string value, TokenType tokenType, string tokenName)
      {
        if (String.IsNullOrEmpty( value ))
          throw new ArgumentException();
        if (tokenType == TokenType.Special && string.IsNullOrEmpty( tokenName ))
          throw new ArgumentException();

        Value = value;
        TokenType = tokenType;
        TokenName = tokenName;
      }

      public string Value { get; private set; }
      public TokenType TokenType { get; private set; }
      public string TokenName { get; private set; }
    }

    /// <summary>
    /// For a blank free-form line all three properties stay null; Arguments is the pre-parser's
    /// output for CommandArguments.
    /// </summary>
    protected class CommandInfo
    {
      public CommandInfo ()
      {
      }

      public string CommandName { get; set; }
      public string CommandArguments { get; set; }
      public string[] Arguments { get; set; }
    }

    /// <summary>
    /// Held in _processingState between passes and service calls while a command is unfinished, so
    /// its continuation reuses the same registration and processing info.
    /// </summary>
    private class CommandProcessingState
    {
      public CommandProcessingState ()
      {
      }

      public CommandToken Token { get; set; }
      public CommandInfo CommandInfo { get; set; }
      public CommandRegistration Registration { get; set; }
      public CommandProcessingInfo ProcessingInfo { get; set; }
    }

    /// <summary>
    /// Handed to every processor call of one command: WorkIterator and Context start null for the
    /// handler's own use, and StatusCodes collects the codes that decide the END status.
    /// </summary>
    protected class CommandProcessingInfo
    {
      public CommandProcessingInfo ()
      {
      }

      public CommandToken Token { get; set; }
      public string RegistrationName { get; set; }
      public CommandInfo CommandInfo { get; set; }
      public WorkIterator<Timeslice> WorkIterator { get; set; }
      public object Context { get; set; }
      public List<int> StatusCodes { get; set; }
    }

    protected delegate string[] ArgPreParser (string value);
    protected delegate bool ArgPreValidator (string[] args);
    protected delegate CommandProcessorStatus CommandProcessor (
      CommandProcessingInfo processingInfo,
      bool continuation,
      Timeslice timeslice
      );

    private class TimedTaskArgs<T>
    {
      public TimedTaskArgs (TaskCreator<T> taskCreator, object taskArgs, TimeSpan duration)
      {
        TaskCreator = taskCreator;
        TaskArgs = taskArgs;
        Duration = duration;
      }

      public TaskCreator<T> TaskCreator { get; private set; }
      public object TaskArgs { get; private set; }
      public TimeSpan Duration { get; private set; }
    }

    /// <summary>
    /// Unlike TimerInfo, this reports overdue only strictly after the due time; before StartTime
    /// the full duration counts as remaining.
    /// </summary>
    protected class UserTimer
    {
      public UserTimer (DateTime startTime, TimeSpan duration)
      {
        StartTime = startTime;
        Duration = duration;
      }

      public DateTime StartTime { get; private set; }
      public TimeSpan Duration { get; private set; }

      /// <summary>
      /// With start 10:00:00 and 30 s, a when of 10:00:10 gives 20 s remaining, 10:00:30 gives zero
      /// and not overdue, and 10:00:31 is overdue; dueTime is 10:00:30 in every case.
      /// </summary>
      public void GetTimerStatus (DateTime when, out bool isOverdue, out TimeSpan remainingDuration, out DateTime dueTime)
      {
        DateTime expirationTime = GetEndTime( StartTime, Duration );

        if (when <= StartTime)
        {
          isOverdue = false;
          remainingDuration = Duration;
          dueTime = expirationTime;
        }
        else if (when <= expirationTime)
        {
          isOverdue = false;
          remainingDuration = GetDuration( when, expirationTime );
          dueTime = expirationTime;
        }
        else
        {
          isOverdue = true;
          remainingDuration = TimeSpan.Zero;
          dueTime = expirationTime;
        }
      }
    }

    /// <summary>
    /// A window of simulated time that work consumes as it waits: RemainingDuration counts down,
    /// and CurrentTime = EndTime - RemainingDuration. In a slice from 10:00:00 to 10:00:01,
    /// Wait(300 ms) leaves 700 ms and moves CurrentTime to 10:00:00.300.
    /// </summary>
    protected class Timeslice
    {
      public Timeslice (DateTime pointOfTime)
      {
        StartTime = pointOfTime;
        EndTime = pointOfTime;
        RemainingDuration = TimeSpan.Zero;
      }

      public Timeslice (DateTime startTime, TimeSpan duration)
      {
        if (duration < TimeSpan.Zero)
          throw new ArgumentOutOfRangeException( "duration" );

        StartTime = startTime;
        EndTime = GetEndTime( startTime, duration );
        RemainingDuration = duration;
      }

      public Timeslice (DateTime startTime, DateTime endTime)
      {
        if (startTime > endTime)
          throw new ArgumentException();

        StartTime = startTime;
        EndTime = endTime;
        RemainingDuration = GetDuration( startTime, endTime );
      }


      public DateTime StartTime { get; private set; }
      public DateTime EndTime { get; private set; }
      public TimeSpan RemainingDuration { get; private set; }

      public DateTime CurrentTime
      {
        get { return GetStartTime( EndTime, RemainingDuration ); }
      }

      public bool IsEmpty
      {
        get
        {
          if (RemainingDuration <= TimeSpan.Zero)
            return true;
          else
            return false;
        }
      }

      /// <summary>
      /// If the wait fits, the slice shrinks by duration and true is returned; otherwise the whole
      /// slice is used up and remaining reports the rest, e.g. 200 ms left with Wait(500 ms) gives
      /// false and 300 ms to wait in later slices.
      /// </summary>
      public bool Wait (TimeSpan duration, out TimeSpan remaining)
      {
        var timeslice = this.RemainingDuration;

        if (duration <= timeslice)
        {
          this.RemainingDuration = timeslice - duration;
          remaining = TimeSpan.Zero;
          return true;
        }
        else
        {
          this.RemainingDuration = TimeSpan.Zero;
          remaining = duration - timeslice;
          return false;
        }
      }

      /// <summary>
      /// A target inside the slice advances CurrentTime to it, or leaves it unchanged if already
      /// past, and returns true; a target beyond EndTime uses up the slice and returns false, so
      /// CreateWaitUntilTask reports Blocked and retries in the next slice.
      /// </summary>
      public bool WaitUntil (DateTime endTime)
      {
        if (endTime <= EndTime)
        {
          DateTime beginTime = CurrentTime;

          if (endTime > beginTime)
            RemainingDuration -= GetDuration( beginTime, endTime );

          return true;
        }
        else
        {
          RemainingDuration = TimeSpan.Zero;
          return false;
        }
      }

      public void WaitEnd ()
      {
        RemainingDuration = TimeSpan.Zero;
      }
    }

    /// <summary>
    /// NotProcessed means no complete token was available; the other three mirror the processor
    /// states of the command that was run.
    /// </summary>
    protected enum CommandStatus
    {
      NotProcessed,
      Complete,
      InProgress,
      Blocked
    }

    protected enum CommandProcessorStatus
    {
      Complete,
      InProgress,
      Blocked
    }

    protected enum TokenType
    {
      Partial,
      PartialInterrupted,
      FreeForm,
      Special
    }

    protected enum StatusCodeType
    {
      Other,
      Warning,
      Error
    }

    /// <summary>
    /// Values keep the order in which the codes were collected, so the first code of a group is the
    /// one reported.
    /// </summary>
    private class StatusCodeGroup
    {
      public readonly StatusCodeType StatusCodeType;
      public readonly List<int> Values = new List<int>( 1 );

      public StatusCodeGroup (StatusCodeType statusCodeType)
      {
        this.StatusCodeType = statusCodeType;
      }
    }


    /// <summary>
    /// Never having saved since the last load counts as elapsed, so the first save happens without
    /// waiting for the interval.
    /// </summary>
    private bool HasAutoSaveConfigurationIntervalElapsed (DateTime utcNow)
    {
      DateTime? timestamp = _configurationLastSavedTime;

      if (!timestamp.HasValue)
        return true;
      else if (HasElapsed( AutoSaveConfigurationInterval, timestamp.Value, utcNow ))
        return true;
      else
        return false;
    }

    /// <summary>
    /// Called only after completed commands, so saving happens between commands and only when there
    /// is dirty state.
    /// </summary>
    private void AutoSaveConfiguration ()
    {
      if (HasDirtyState && HasAutoSaveConfigurationIntervalElapsed( DateTime.UtcNow ))
        SaveConfiguration();
    }

    /// <summary>
    /// Defaults come first and the public properties override them only when non-empty, so leaving
    /// a property null or empty keeps the subclass default.
    /// </summary>
    private DeviceInfo CreateNewDeviceInfo (int deviceType)
    {
      DeviceInfo result = CreateDeviceInfo( deviceType );
      InitializeDefaultDeviceInfo( result );

      if (!string.IsNullOrEmpty( DeviceName ))
        result.DeviceName = DeviceName;

      if (!string.IsNullOrEmpty( EmbeddedSoftwareVersion ))
        result.EmbeddedSoftwareVersion = EmbeddedSoftwareVersion;

      if (!string.IsNullOrEmpty( SerialNumber ))
        result.SerialNumber = SerialNumber;

      return result;
    }

    protected abstract void InitializeDefaultDeviceInfo (DeviceInfo deviceInfo);

    protected abstract void ServiceAsynchronousEvents (DateTime when);

    /// <summary>
    /// Appends whatever input has arrived and reports whether anything new was added, which
    /// TryReadCommand uses to decide whether to parse again.
    /// </summary>
    private bool RefreshInputBuffer ()
    {
      var item = ReadInputData();

      if (item.Length > 0)
      {
        _inputBuffer += item;
        return true;
      }
      else
      {
        return false;
      }
    }

    /// <summary>
    /// Since every token starts at index 0, the remainder is simply the text after the token; on
    /// failure the buffer is returned untouched.
    /// </summary>
    private bool TryGetNextToken (string buffer, out CommandToken token, out string remainder)
    {
      if (ParseNextToken( buffer, out token ))
      {
        if (token.Value.Length < buffer.Length)
          remainder = buffer.Substring( token.Value.Length );
        else
          remainder = string.Empty;

        return true;
      }

      token = null;
      remainder = buffer;
      return false;
    }

    /// <summary>
    /// An unfinished command is resumed as a continuation before any new input is read, so commands
    /// run strictly one at a time; the saved state is cleared only on Complete, while InProgress
    /// and Blocked keep it.
    /// </summary>
    private CommandStatus TryProcessNextCommand (Timeslice timeslice)
    {
      bool continuation;
      CommandProcessingState state = _processingState;

      if (state != null)
      {
        continuation = true;
      }
      else
      {
        CommandToken token;

        if (TryReadCommand( false, out token ))
        {
          state = CreateProcessingState( token );
          _processingState = state;
          continuation = false;
        }
        else
          return CommandStatus.NotProcessed;
      }

      switch (ProcessSingleCommandToken( state, continuation, timeslice ))
      {
      case CommandProcessorStatus.InProgress:
        return CommandStatus.InProgress;

      case CommandProcessorStatus.Blocked:
        return CommandStatus.Blocked;

      case CommandProcessorStatus.Complete:
        _processingState = null;
        return CommandStatus.Complete;

      default:
        throw new NotImplementedException();
      }
    }

    /// <summary>
    /// For partial tokens, which TryParseCommandInfo rejects, both the command info and the
    /// registration stay null, and RegistrationName is null as well.
    /// </summary>
    private CommandProcessingState CreateProcessingState (CommandToken token)
    {
      var result = new CommandProcessingState();

      result.Token = token;

      CommandInfo commandInfo;
      CommandRegistration registration;

      if (TryParseCommandInfo( token, out commandInfo, out registration ))
      {
        result.CommandInfo = commandInfo;
        result.Registration = registration;
      }
      else
      {
        result.CommandInfo = null;
        result.Registration = null;
      }

      string registrationName;

      if (registration != null)
        registrationName = registration.Name;
      else
        registrationName = null;

      result.ProcessingInfo = CreateCommandProcessingInfo( token, registrationName, commandInfo );
      return result;
    }

    /// <summary>
    /// For a free-form token the name is the first word; the registration is found by TokenName
    /// when set (free-form tokens from ParseNextToken have none) or by that word, and its
    /// pre-parser splits the rest. "MEAS 1  2\r" gives name "MEAS", arguments "1  2" and, with the
    /// default parser, ["1", "2"]. A blank line yields an empty CommandInfo with no registration.
    /// </summary>
    private bool TryParseCommandInfo (CommandToken token, out CommandInfo commandInfo, out CommandRegistration registrationInfo)
    {
      switch (token.TokenType)
      {
      case TokenType.FreeForm:
        {
          string commandName, commandArguments;
          if (TryParseCommand( token.Value, out commandName, out commandArguments ))
          {
            var registrationName = GetValueOrDefault( token.TokenName, commandName );
            CommandRegistration registration = GetCommandRegistrationWithDefaults( registrationName );
            string[] args = registration.ArgumentPreParser( commandArguments );

            commandInfo = new CommandInfo
            {
              CommandName = commandName,
              CommandArguments = commandArguments,
              Arguments = args
            };

            registrationInfo = registration;
          }
          else
          {
            commandInfo = new CommandInfo();
            registrationInfo = null;
          }
        }
        return true;

      case TokenType.Special:
        {
          CommandRegistration registration = GetCommandRegistrationWithDefaults( token.TokenName );
          commandInfo = null;
          registrationInfo = registration;
        }
        return true;

      default:
        commandInfo = null;
        registrationInfo = null;
        return false;
      }
    }

    private static string GetValueOrDefault (string value, string defaultValue)
    {
      return (value != null) ? value : defaultValue;
    }

    /// <summary>
    /// Treats only space and tab as white space, excluding line-end characters.
    /// </summary>
    private static bool IsWhiteSpace (char character)
    {
      if (Array.IndexOf( NonEndOfLineWhiteSpaceCharacters, character ) >= 0)
        return true;
      else
        return false;
    }

    /// <summary>
    /// Trim removes surrounding white space including the line-end characters, then the line splits
    /// at the first space only; a tab is not a separator, so "A\tB" is a single command name.
    /// </summary>
    private static bool TryParseCommand (string line, out string commandName, out string args)
    {
      line = line.Trim();

      if (line == string.Empty)
      {
        commandName = string.Empty;
        args = string.Empty;
        return false;
      }

      var separatorIndex = line.IndexOf( SpaceCharacter );

      if (separatorIndex >= 0)
      {
        commandName = line.Remove( separatorIndex );
        args = line.Substring( separatorIndex + 1 );
      }
      else
      {
        commandName = line;
        args = string.Empty;
      }

      return true;
    }

    private static CommandProcessingInfo CreateCommandProcessingInfo (CommandToken token, string registrationName, CommandInfo commandInfo)
    {
      var result = new CommandProcessingInfo();

      result.Token = token;
      result.RegistrationName = registrationName;
      result.CommandInfo = commandInfo;
      result.WorkIterator = null;
      result.Context = null;
      result.StatusCodes = new List<int>( 1 );

      return result;
    }

    /// <summary>
    /// A token cancelled by PreviewCommand is reported as Complete without running anything or
    /// writing output, which clears it from the processing state.
    /// </summary>
    private CommandProcessorStatus ProcessSingleCommandToken (
      CommandProcessingState state,
      bool continuation,
      Timeslice timeslice
      )
    {
      CommandProcessorStatus result;

      if (CanExecuteCommand( state, continuation ))
      {
        switch (state.Token.TokenType)
        {
        case TokenType.FreeForm:
          result = ProcessFreeFormCommandToken(
            state.Token,
            state.Registration,
            state.CommandInfo,
            state.ProcessingInfo,
            continuation,
            timeslice
            );
          break;

        case TokenType.Special:
          result = ProcessSpecialCommandToken(
            state.Token,
            state.Registration,
            state.ProcessingInfo,
            continuation,
            timeslice
            );
          break;

        case TokenType.Partial:
        case TokenType.PartialInterrupted:
          result = ProcessPartialCommandToken(
            state.Token,
            timeslice.CurrentTime
            );
          break;

        default:
          throw new NotImplementedException();
        }
      }
      else
      {
        result = CommandProcessorStatus.Complete;
      }

      return result;
    }

    /// <summary>
    /// A new cancellation object is made for every step, so the decision is taken again for each
    /// continuation and a command can be cut off midway once an abort arrives.
    /// </summary>
    private bool CanExecuteCommand (CommandProcessingState state, bool continuation)
    {
      var cancelToken = new OperationCancellationToken();

      PreviewCommand( cancelToken, state.Token, state.CommandInfo, continuation );

      if (cancelToken.Cancel)
        return false;
      else
        return true;
    }

    private string FormatWithNewLine (string value)
    {
      return string.Format( CultureInfo.InvariantCulture, "{0}{1}", value, NewLine );
    }

    /// <summary>
    /// Clears pending errors and consumes one pending abort; with two aborts received, commands
    /// stay cancelled until the second abort token is processed too. Its END status is 0 unless an
    /// override is set, since pending errors were just cleared.
    /// </summary>
    private CommandProcessorStatus ProcessAbortCommand (CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
    {
      ClearPendingErrors();
      DecrementPendingAbortCount();
      return CommandProcessorStatus.Complete;
    }

    /// <summary>
    /// A one-shot status set with SetNextCommandStatus takes precedence over the codes the command
    /// collected; overrideStatus tells the selection that the status was forced.
    /// </summary>
    private IEnumerable<int> GetStatusCodes (CommandProcessingInfo processingInfo, out bool overrideStatus)
    {
      var list = GetNextCommandStatus();

      if (list != null)
      {
        overrideStatus = true;
        return list;
      }
      else
      {
        overrideStatus = false;
        return processingInfo.StatusCodes;
      }
    }

    /// <summary>
    /// If no group can be selected, the command falls back to the pending errors or a single 0.
    /// </summary>
    private bool HandleCommandStatusCodes (IEnumerable<int> collection, bool overrideStatus, out IEnumerable<int> commandStatus)
    {
      if (TryProcessStatusCodes( collection, overrideStatus, out commandStatus ))
      {
        return true;
      }
      else
      {
        commandStatus = GetDefaultCommandStatus();
        return false;
      }
    }

    /// <summary>
    /// Priority is errors, then warnings, then other codes. With a warning 5 and errors 12 and 13
    /// collected, the END line shows 12 and [12, 13] become the pending errors. Suppressed errors
    /// without an override end the selection with no result, so the default status is used.
    /// </summary>
    private bool TryProcessStatusCodes (
      IEnumerable<int> collection,
      bool overrideStatus,
      out IEnumerable<int> commandStatusCodes
      )
    {
      StatusCodeGroup group;
      var groupedItems = GroupStatusCodesByType( collection );
      var hasErrors = false;

      if (groupedItems.TryGetValue( StatusCodeType.Error, out group ))
      {
        if (!SuppressCommandErrors | overrideStatus)
        {
          SetPendingErrors( group.Values );
          commandStatusCodes = group.Values;
          return true;
        }
        else
        {
          hasErrors = true;
        }
      }

      if (hasErrors)
      {
        commandStatusCodes = null;
        return false;
      }

      if (groupedItems.TryGetValue( StatusCodeType.Warning, out group ))
      {
        commandStatusCodes = group.Values;
        return true;
      }

      if (hasErrors)
      {
        commandStatusCodes = null;
        return false;
      }

      if (groupedItems.TryGetValue( StatusCodeType.Other, out group ))
      {
        commandStatusCodes = group.Values;
        return true;
      }

      commandStatusCodes = null;
      return false;
    }

    /// <summary>
    /// Groups codes by the type GetStatusCodeType assigns, keeping their original order within each
    /// group.
    /// </summary>
    private Dictionary<StatusCodeType, StatusCodeGroup> GroupStatusCodesByType (IEnumerable<int> collection)
    {
      var result = new Dictionary<StatusCodeType, StatusCodeGroup>();

      foreach (var statusCode in collection)
      {
        StatusCodeGroup group;
        var statusCodeType = GetStatusCodeType( statusCode );

        if (result.TryGetValue( statusCodeType, out group ))
        {
          group.Values.Add( statusCode );
        }
        else
        {
          group = new StatusCodeGroup( statusCodeType );
          group.Values.Add( statusCode );
          result[statusCodeType] = group;
        }
      }

      return result;
    }

    /// <summary>
    /// Pending errors from an earlier command are reported again, so after an error every command
    /// without usable codes of its own reports that error until an abort clears it or a new error
    /// replaces it.
    /// </summary>
    private IEnumerable<int> GetDefaultCommandStatus ()
    {
      var pendingStatus = GetPendingErrors();

      if (pendingStatus != null)
        return pendingStatus;
      else
      {
        // Note: first item is zero by default.
        return new int[1];
      }
    }

    private static CommandRegistration CreateCommandRegistration (
      string name,
      ArgPreParser argumentPreParser,
      ArgPreValidator argumentPreValidator,
      CommandProcessor commandProcessor,
      CommandProcessor continuationProcessor
      )
    {
      return new CommandRegistration( name )
      {
        ArgumentPreParser = argumentPreParser,
        ArgumentPreValidator = argumentPreValidator,
        CommandProcessor = commandProcessor,
        ContinuationProcessor = continuationProcessor
      };
    }

    protected class CommandRegistration
    {
      public CommandRegistration (string name)
      {
        Name = name;
      }

      public string Name { get; private set; }
      public ArgPreParser ArgumentPreParser { get; set; }
      public ArgPreValidator ArgumentPreValidator { get; set; }
      public CommandProcessor CommandProcessor { get; set; }
      public CommandProcessor ContinuationProcessor { get; set; }
    }

    /// <summary>
    /// Invariant upper-casing makes "meas" and "MEAS" the same registration.
    /// </summary>
    private static string GetRegistrationName (string commandName)
    {
      return commandName.ToUpperInvariant();
    }

    /// <summary>
    /// Each delegate is taken from the source when set and from the defaults otherwise, so a
    /// registration may supply only a command processor and still get the default argument parsing
    /// and validation.
    /// </summary>
    private static CommandRegistration CreateNewRegistrationWithDefaults (CommandRegistration source, CommandRegistration defaultRegistration)
    {
      var result = new CommandRegistration( source.Name );
      
      if (source.ArgumentPreParser != null)
        result.ArgumentPreParser = source.ArgumentPreParser;
      else
        result.ArgumentPreParser = defaultRegistration.ArgumentPreParser;
      
      if (source.ArgumentPreValidator != null)
        result.ArgumentPreValidator = source.ArgumentPreValidator;
      else
        result.ArgumentPreValidator = defaultRegistration.ArgumentPreValidator;
      
      if (source.CommandProcessor != null)
        result.CommandProcessor = source.CommandProcessor;
      else
        result.CommandProcessor = defaultRegistration.CommandProcessor;

      if (source.ContinuationProcessor != null)
        result.ContinuationProcessor = source.ContinuationProcessor;
      else
        result.ContinuationProcessor = defaultRegistration.ContinuationProcessor;

      return result;
    }

    /// <summary>
    /// The default registration has a null Name, and all of its delegates accept everything and
    /// complete at once.
    /// </summary>
    private static CommandRegistration CreateDefaultRegistration ()
    {
      ArgPreParser argumentPreParser = DefaultParseArguments;
      ArgPreValidator argumentPreValidator = DefaultValidateArguments;
      CommandProcessor commandProcessor = DefaultProcessCommand;
      CommandProcessor continuationProcessor = DefaultProcessContinuation;

      return CreateCommandRegistration(
        null,
        argumentPreParser,
        argumentPreValidator,
        commandProcessor,
        continuationProcessor );
    }

    /// <summary>
    /// Null or empty argument text gives an empty array rather than null.
    /// </summary>
    private static string[] DefaultParseArguments (string value)
    {
      if (!string.IsNullOrEmpty( value ))
        return ParseCommandArgs( value );
      else
        return new string[0];
    }

    /// <summary>
    /// Splits only on spaces and drops empty entries, so repeated spaces are ignored but tabs stay
    /// inside arguments.
    /// </summary>
    private static string[] ParseCommandArgs (string value)
    {
      return value.Split( new char[] { SpaceCharacter }, StringSplitOptions.RemoveEmptyEntries );
    }

    private static bool DefaultValidateArguments (string[] args)
    {
      return true;
    }

    private static CommandProcessorStatus DefaultProcessCommand (CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
    {
      return CommandProcessorStatus.Complete;
    }

    private static CommandProcessorStatus DefaultProcessContinuation (CommandProcessingInfo processingInfo, bool continuation, Timeslice timeslice)
    {
      return CommandProcessorStatus.Complete;
    }

    private static string GetEffectiveNewLine (string value)
    {
      if (value != null)
        return value;
      else
        return DefaultNewLine;
    }

    /// <summary>
    /// All three timestamps start at the same moment, so the first service call covers the time
    /// since StartTime.
    /// </summary>
    private static DeviceState CreateDeviceState (DateTime startTime)
    {
      return new DeviceState
      {
        UnservicedSince = startTime,
        ServiceTime = startTime,
        CurrentTime = startTime
      };
    }

    /// <summary>
    /// A maximum of 2 stops the loop when the count reaches 2; zero or negative never stops it.
    /// </summary>
    private static bool IsMaxCountExceeded (int count, int maxCount)
    {
      if (maxCount > 0 && count >= maxCount)
        return true;

      return false;
    }

    /// <summary>
    /// The target is fixed from the slice's CurrentTime when the task first runs, then the wait is
    /// handed to a WaitUntil child task.
    /// </summary>
    private static IEnumerable<WorkStatus> CreateWaitDurationTask (WorkState<Timeslice> state, object context, object args)
    {
      var processingInfo = (CommandProcessingInfo) context;
      var duration = (TimeSpan) args;
      DateTime targetTime = GetEndTime( state.Args.CurrentTime, duration );
      yield return StartWaitUntilTask( state, processingInfo, targetTime );
      yield return WorkStatus.Done;
    }

    private static IEnumerable<WorkStatus> CreateWaitUntilTask (WorkState<Timeslice> state, object context, object args)
    {
      // Note: context is not used here by design.
      var endTime = (DateTime) args;

      // Each false result means the slice ran out before endTime; yielding Blocked makes
      // ServiceDevice stop and retry in the next service call.
      while (!state.Args.WaitUntil( endTime ))
      {
        yield return WorkStatus.Blocked;
      }

      yield return WorkStatus.Done;
    }

    /// <summary>
    /// Overdue is judged once, at the first run; if time remains, the task waits until the due
    /// time, and the result is true when the timer was not overdue at that check.
    /// </summary>
    private static IEnumerable<WorkStatus> CreateWaitTimerTask (WorkState<Timeslice> state, object context, object args)
    {
      TimeSpan remaining;
      DateTime whenElapsed;
      var processingInfo = (CommandProcessingInfo) context;
      var timer = (UserTimer) args;
      bool isOverdue;

      timer.GetTimerStatus( state.Args.CurrentTime, out isOverdue, out remaining, out whenElapsed );

      if (remaining > TimeSpan.Zero)
      {
        yield return StartWaitUntilTask( state, processingInfo, whenElapsed );
      }

      state.OutputResult = !isOverdue;
      yield return WorkStatus.Done;
    }

    /// <summary>
    /// The timer starts when the task first runs, the child runs to completion, and the timer wait
    /// then consumes whatever remains of the duration.
    /// </summary>
    private static IEnumerable<WorkStatus> CreateTimedTask (WorkState<Timeslice> state, object context, object args)
    {
      var processingInfo = (CommandProcessingInfo) context;
      var timedTaskArgs = (TimedTaskArgs<Timeslice>) args;
      var taskTimer = new UserTimer( state.Args.CurrentTime, timedTaskArgs.Duration );

      yield return state.StartChildTask(
        timedTaskArgs.TaskCreator,
        processingInfo,
        timedTaskArgs.TaskArgs );

      TaskInfo<Timeslice, bool> taskInfo;

      yield return StartWaitTimerTask( state, processingInfo, taskTimer, out taskInfo );
      state.OutputResult = taskInfo.GetResult();
      yield return WorkStatus.Done;
    }

    /// <summary>
    /// Returns the first code, or UnspecifiedStatus (-1) when the collection is empty, such as an
    /// override set with an empty list that is then replaced by the pending errors.
    /// </summary>
    private static int GetSingleCommandStatusCode (IEnumerable<int> collection)
    {
      foreach (int commandStatus in collection)
        return commandStatus;

      return UnspecifiedStatus;
    }

    /// <summary>
    /// Three items give "{0} {1} {2}"; zero items give an empty string.
    /// </summary>
    private static string GetGenericListFormatString (int itemCount)
    {
      var resultBuilder = new StringBuilder();

      if (itemCount > 0)
        resultBuilder.Append( "{0}" );

      for (int i = 1; i < itemCount; ++i)
      {
        resultBuilder.Append( ListItemSeparator );
        resultBuilder.Append( "{" );
        resultBuilder.Append( i.ToString( CultureInfo.InvariantCulture ) );
        resultBuilder.Append( "}" );
      }

      return resultBuilder.ToString();
    }
    private static string FormatResponseStart (string commandName)
    {
      return commandName;
    }

    private static string FormatResponseData (string commandName, string dataContent)
    {
      return string.Format( "{0} {1}", commandName, dataContent );
    }

    private static string FormatResponseData (string commandName, string[] items)
    {
      string dataContent = FormatResponseDataContent( items );
      return FormatResponseData( commandName, dataContent );
    }

    private static string FormatResponseEnd (string commandName, int statusCode)
    {
      // The status is formatted invariantly, e.g. "GET END 0".
      return string.Format( CultureInfo.InvariantCulture, "{0} END {1}", commandName, statusCode );
    }

    private static string FormatAsyncResponse (string responseName, string[] data)
    {
      if (data != null && data.Length > 0)
      {
        string dataContent = FormatResponseDataContent( data );
        return string.Format( "{0} {1}", responseName, dataContent );
      }
      else
        return responseName;
    }

    private static string FormatResponseDataContent (string[] items)
    {
      return string.Join( ListItemSeparator, items );
    }

    /// <summary>
    /// Element i is bit i of the digit's value: 'C' (12) gives [false, false, true, true]; a
    /// character that is not a hex digit returns null.
    /// </summary>
    private static bool[] ConvertHexCharToBitArray (char value)
    {
      int intValue;

      if (int.TryParse( value.ToString( CultureInfo.InvariantCulture ), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out intValue ))
      {
        bool[] bitArray = new bool[4];

        for (int i = 0; i < 4; ++i)
        {
          if (IsBitSet( intValue, i ))
            bitArray[i] = true;
          else
            bitArray[i] = false;
        }

        return bitArray;
      }
      else
        return null;
    }

    private static bool IsBitSet (int value, int bitIndex)
    {
      int mask = 1 << bitIndex;

      if ((value & mask) == mask)
        return true;
      else
        return false;
    }

    /// <summary>
    /// Checks the part count and that each part length lies in [minLength, maxLength].
    /// </summary>
    private static bool ValidateElements (string[] array, int expectedCount, int minLength, int maxLength)
    {
      if (array.Length != expectedCount)
        return false;

      foreach (var element in array)
      {
        if (element.Length < minLength || element.Length > maxLength)
          return false;
      }

      return true;
    }

    private static string GetDateTimeString (string dateString, string timeString)
    {
      return string.Format( "{0} {1}", dateString, timeString );
    }

    /// <summary>
    /// Each format part repeats its letter as many times as the matching input part has characters,
    /// so "7" gives "H" and "07" gives "HH".
    /// </summary>
    private static string GetDateTimeFormat (string[] dateElements, string[] timeElements)
    {
      var d = new string( 'd', dateElements[0].Length );
      var M = new string( 'M', dateElements[1].Length );
      var y = new string( 'y', dateElements[2].Length );
      var H = new string( 'H', timeElements[0].Length );
      var m = new string( 'm', timeElements[1].Length );
      var s = new string( 's', timeElements[2].Length );
      return string.Format( "{0}.{1}.{2} {3}:{4}:{5}", d, M, y, H, m, s );
    }

    private static void InitializeTimers (TimerInfo[] array)
    {
      for (int i = 0; i < array.Length; ++i)
        array[i] = new TimerInfo();
    }


    protected static readonly decimal DefaultAmbientTemperature = 20M;
    protected static readonly TimeSpan DefaultTickInterval = new TimeSpan( 0, 0, 0, 0, 10 );
    /// <summary>
    /// Returned by GetInternalClock until SetInternalClock is called.
    /// </summary>
    protected static readonly DateTime DefaultClockTime = new DateTime( 2000, 1, 1, 0, 0, 0 );
    protected static readonly char[] NonEndOfLineWhiteSpaceCharacters = new char[] { SpaceCharacter, TabCharacter };
    protected static readonly char[] EndOfLineCharacters = new char[] { LineFeedCharacter, CarriageReturnCharacter };
    protected static readonly string ListItemSeparator = " ";
    protected static readonly string AbortTokenName = "ABO";

    private static readonly string DefaultNewLine = new string( new char[] { CarriageReturnCharacter, LineFeedCharacter } );

    protected const int UnspecifiedStatus = -1;
    protected const int NoError = 0;
    protected const char SpaceCharacter = ' ';
    protected const char TabCharacter = '\t';
    protected const char LineFeedCharacter = '\n';
    protected const char CarriageReturnCharacter = '\r';
    protected const char AbortCharacter = '\u001B';


    /// <summary>
    /// Keyed by upper-cased names; values may hold null delegates that the defaults fill in at
    /// lookup time.
    /// </summary>
    private readonly Dictionary<string, CommandRegistration> _commandRegistrations =
      new Dictionary<string, CommandRegistration>();

    private readonly CommandRegistration _defaultRegistration;
    /// <summary>
    /// One-shot status override: set by SetNextCommandStatus and cleared by the next completed
    /// command.
    /// </summary>
    private List<int> _nextCommandStatus;
    /// <summary>
    /// Received text not yet turned into tokens; a line without its end stays here until more input
    /// arrives.
    /// </summary>
    private string _inputBuffer = string.Empty;

    private TimeSpan _tickInterval = TimeSpan.Zero;

    // Configuration info
    private DateTime? _configurationLastSavedTime;
    private TimeSpan _autoSaveConfigurationInterval = TimeSpan.Zero;

    // Execution state
    private DeviceState _deviceState;
    /// <summary>
    /// Non-null while a command is unfinished; TryProcessNextCommand resumes it before reading new
    /// input.
    /// </summary>
    private CommandProcessingState _processingState;
    private ClockInfo _internalClock;
    /// <summary>
    /// Number of aborts seen in input but not yet processed; changed only through the Interlocked
    /// helpers.
    /// </summary>
    private int _pendingAbortCount;
    private List<int> _pendingErrors;
    /// <summary>
    /// Starts empty; CreateTimers sets the count and InitializeState resets the entries in place.
    /// </summary>
    private TimerInfo[] _timers = new TimerInfo[0];


    private BrimerelDevice.DeviceInfo _currentInfo;
    private string _newLine;
    private int _maxCommandsPerService;
    private bool _suppressCommandErrors;
  }
}
