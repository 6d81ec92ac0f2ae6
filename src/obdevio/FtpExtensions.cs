/*
 * Extension helpers for the FTP server code. They map Rebex FTP states and modes to local values
 * or display text, send a whole byte segment over a socket, and walk exception chains to find
 * timeouts, cancellations, a main error or a short summary. They also build LIST and
 * MLST/MLSD-style listing lines, observe task faults, and slice ArraySegments without copying. The
 * logging wrappers swallow any exception thrown by the logger, and WithArea wraps a logger so
 * every entry is re-tagged with a fixed area and an optionally lowered level.
 */
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using System.Collections.Generic;
using System.Text;

namespace obdevio
{
    static class FtpExtensions
    {
        public static xitfa GetServerState(this elzuf state)
        {
            // Initializing and Starting both map to xitfa.jyeel. WaitingForRNTO maps to the same
            // value as Running. Any state not listed throws, so a new Rebex state needs a case
            // here.
            switch (state.pqugc)
            {
                case Rebex.Net.Servers.Ftp.FtpState.Initializing:
                    return xitfa.jyeel;

                case Rebex.Net.Servers.Ftp.FtpState.Starting:
                    return xitfa.jyeel;

                case Rebex.Net.Servers.Ftp.FtpState.Running:
                    return xitfa.glgkg;

                case Rebex.Net.Servers.Ftp.FtpState.Closing:
                    return xitfa.cjhae;

                case Rebex.Net.Servers.Ftp.FtpState.Closed:
                    return xitfa.rwpeu;

                case Rebex.Net.Servers.Ftp.FtpState.NegotiatingTls:
                    return xitfa.owdqy;

                case Rebex.Net.Servers.Ftp.FtpState.WaitingForPassword:
                    return xitfa.tadwg;

                case Rebex.Net.Servers.Ftp.FtpState.WaitingForRNTO:
                    return xitfa.glgkg;

                default:
                    throw ErrorHelper.CreateArgumentOutOfRange("state", state, "Unknown state.");
            }
        }

        public static string ToTypeString(this uenck type)
        {
            switch (type)
            {
                case uenck.lbiuz:
                    return "ASCII";

                case uenck.xsqjw:
                    return "EBCDIC";

                case uenck.lzgnf:
                    return "BINARY";

                case uenck.tfrwq:
                    return "Local Byte";

                // Any other value becomes text such as "Unknown (0x0005)." for value 5, with the
                // number in four hex digits.
                default:
                    return zwsqb.ilcsh("Unknown (0x{0:X4}).", (int)type);
            }
        }

        public static string ToTlsModeString(this Rebex.Net.Servers.FtpTlsMode mode)
        {
            switch (mode)
            {
                case Rebex.Net.Servers.FtpTlsMode.Allow:
                    return "Allow";

                case Rebex.Net.Servers.FtpTlsMode.Disallow:
                    return "Disallow";

                case Rebex.Net.Servers.FtpTlsMode.Require:
                    return "Require";

                default:
                    return zwsqb.ilcsh("Unknown (0x{0:X4}).", (int)mode);
            }
        }

        /// <summary>
        /// The comparison is ordinal and ignores case. Because this calls Equals on value itself, a
        /// null value throws NullReferenceException; a null other simply gives false.
        /// </summary>
        public static bool EqualsIgnoreCase(this string value, string other) => value.Equals(other, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Loops until the whole segment is sent. For example, if 60 of 100 bytes go out, the
        /// segment is narrowed with Skip to the remaining 40 and sent again. A send that returns
        /// zero or less ends the loop without an error, so the caller isn't told how many bytes
        /// were actually delivered.
        /// </summary>
        public static async Task SendAllAsync(this Socket socket, ArraySegment<byte> buffer)
        {
            while (buffer.Count > 0)
            {
                int sent = await xheww.jfhgr<int>(udsnu.dzsqf(socket, buffer, SocketFlags.None), false);
                // When sent equals the segment's count, everything has gone and the loop can end.
                if (sent <= 0 || sent == buffer.Count)
                    break;
                buffer = buffer.Skip(sent);
            }
        }

        /// <summary>
        /// Joins each exception in the InnerException chain as "FullTypeName: Message", separated
        /// by " --&gt; ". For example, InvalidOperationException "x" wrapping IOException "y" gives
        /// "System.InvalidOperationException: x --&gt; System.IO.IOException: y".
        /// </summary>
        public static string ToShortString(this Exception error)
        {
            StringBuilder stringBuilder = new StringBuilder();
            HashSet<string> hashSet = new HashSet<string>();
            for (Exception ex = error; ex != null; ex = ex.InnerException)
            {
                // A message already seen is skipped even if its exception type differs, so
                // wrappers that copy their inner message appear only once.
                if (!hashSet.Contains(ex.Message))
                {
                    if (stringBuilder.Length > 0)
                        stringBuilder.Append(" --> ");
                    stringBuilder.Append(ex.GetType().FullName);
                    stringBuilder.Append(": ");
                    stringBuilder.Append(ex.Message);
                    hashSet.Add(ex.Message);
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Walks the InnerException chain and applies IsTimeout at each level. For an
        /// AggregateException, InnerException is only its first inner exception, so any other
        /// branches are not checked.
        /// </summary>
        public static bool ContainsTimeout(this Exception error)
        {
            while (error != null)
            {
                if (IsTimeout(error))
                    return true;
                error = error.InnerException;
            }
            return false;
        }

        public static bool ContainsCancellation(this Exception error)
        {
            while (error != null)
            {
                if (IsCancellation(error))
                    return true;
                error = error.InnerException;
            }
            return false;
        }

        /// <summary>
        /// Three shapes count as a timeout: a TimeoutException, a Rebex TlsException whose status
        /// is Timeout, and a SocketException with SocketError.TimedOut. Subclasses of each also
        /// match.
        /// </summary>
        public static bool IsTimeout(this Exception error)
        {
            if (error is TimeoutException)
                return true;
            TlsException ex = error as TlsException;
            if (ex != null && ex.Status == NetworkSessionExceptionStatus.Timeout)
                return true;
            SocketException socketException = error as SocketException;
            if (socketException != null && socketException.SocketErrorCode == SocketError.TimedOut)
                return true;
            return false;
        }

        /// <summary>
        /// Because TaskCanceledException derives from OperationCanceledException, the second test
        /// alone would already cover both.
        /// </summary>
        public static bool IsCancellation(this Exception error) => error is TaskCanceledException || error is OperationCanceledException;

        /// <summary>
        /// Only an FtpSessionException whose Handled flag is set counts as handled; any other type,
        /// or null, gives false.
        /// </summary>
        public static bool IsHandled(this Exception error)
        {
            FtpSessionException ex = error as FtpSessionException;
            return ex != null && ex.Handled;
        }

        /// <summary>
        /// Peels off AggregateException layers that hold exactly one inner exception. For example,
        /// an aggregate holding one aggregate that holds a SocketException returns the
        /// SocketException. It stops at the first non-aggregate exception or at an aggregate with
        /// several inners, and returns that layer. A null input returns null.
        /// </summary>
        public static Exception GetMainException(this Exception error)
        {
            while (error != null && error.InnerException != null)
            {
                AggregateException aggregateException = error as AggregateException;
                if (aggregateException == null || aggregateException.InnerExceptions.Count != 1)
                    break;
                error = aggregateException.InnerException;
            }
            return error;
        }

        /// <summary>
        /// Matching uses the exact runtime type, so a subclass of TException is passed over. If
        /// nothing in the chain matches, the result is null.
        /// </summary>
        public static TException FindException<TException>(this Exception error) where TException : Exception
        {
            while (error != null)
            {
                if (error.GetType() == typeof(TException))
                    return (TException)error;
                error = error.InnerException;
            }
            return default(TException);
        }

        /// <summary>
        /// Each carriage return gets a NUL after it, so a CR inside a name isn't read as part of a
        /// line end on the control connection.
        /// </summary>
        public static string EscapeCarriageReturns(this string value) => value.Replace("\r", "\r\0");

        /// <summary>
        /// CRs are escaped first, then each double quote is doubled: a"b becomes a""b. This way a
        /// quote inside the value can't end a surrounding quoted string.
        /// </summary>
        public static string EscapePath(this string value) => value.EscapeCarriageReturns().Replace("\"", "\"\"");

        public static string ToLsLine(this kbagv item, DateTime time, aowlt sessionContext) => idhzc.biajk(item, time, false, sessionContext, 1);

        /// <summary>
        /// ToMlstLine and ToMlsxLine differ only in whether the line starts with a space.
        /// </summary>
        public static string ToMlstLine(this kbagv item, jrjmf[] facts) => FormatFacts(item, facts, true);

        public static string ToMlsxLine(this kbagv item, jrjmf[] facts) => FormatFacts(item, facts, false);

        /// <summary>
        /// Each requested fact is written as "Tag=value;" in the order given, followed by one space
        /// and the escaped item name. For example, a 42-byte file with facts Type and Size and no
        /// leading space gives "Type=file;Size=42; name". Fact values with no case here add
        /// nothing.
        /// </summary>
        private static string FormatFacts(kbagv item, jrjmf[] facts, bool leadingSpace)
        {
            StringBuilder stringBuilder = leadingSpace ? new StringBuilder(" ") : new StringBuilder();
            for (int i = 0; i < facts.Length; i++)
            {
                switch (facts[i])
                {
                    case jrjmf.emtrs:
                        switch (item.svhxq)
                        {
                            case Rebex.IO.ItemType.File:
                                stringBuilder.Append("Type=file;");
                                break;
                            case Rebex.IO.ItemType.Directory:
                                stringBuilder.Append("Type=dir;");
                                break;
                            case Rebex.IO.ItemType.Device:
                                stringBuilder.Append("Type=OS.unix=blk;");
                                break;
                            default:
                                // Item types other than file, directory and device are reported
                                // with this catch-all type value.
                                stringBuilder.Append("Type=OS.Rebex=unknown;");
                                break;
                        }
                        break;
                    case jrjmf.zkfgx:
                        // Modify and Create times are converted to UTC and written as fourteen
                        // digits, year to second.
                        stringBuilder.Append(zwsqb.ptruf("{0}={1:yyyyMMddHHmmss};", MlstFacts.GetFactTag(facts[i]), item.uqmtz.ToUniversalTime()));
                        break;
                    case jrjmf.qkxsv:
                        stringBuilder.Append(zwsqb.ptruf("{0}={1:yyyyMMddHHmmss};", MlstFacts.GetFactTag(facts[i]), item.ossku.ToUniversalTime()));
                        break;
                    case jrjmf.twcui:
                        // A directory never gets a Size fact; continue skips to the next fact.
                        if (item.svhxq == Rebex.IO.ItemType.Directory)
                            continue;
                        stringBuilder.Append(zwsqb.ptruf("{0}={1};", MlstFacts.GetFactTag(facts[i]), item.sjxeh));
                        break;
                    case jrjmf.kujww:
                        // Attributes are cast to int and written as 0x plus eight hex digits.
                        stringBuilder.Append(zwsqb.ptruf("{0}=0x{1:X8};", MlstFacts.GetFactTag(facts[i]), (int)item.hucye));
                        break;
                }
            }
            // This space separates the facts from the name, and it is written even when no facts
            // were produced.
            stringBuilder.Append(' ');
            stringBuilder.Append(item.azmtj.EscapeCarriageReturns());
            return stringBuilder.ToString();
        }

        /// <summary>
        /// The argument checks sit in a non-async method so a null argument throws at the call
        /// itself, rather than being stored in the returned task. The returned task completes
        /// normally after the action has run on a fault or cancellation. An exception thrown by the
        /// action itself faults the returned task.
        /// </summary>
        public static Task CatchException(this Task originalTask, Action<Exception> exceptionalAction)
        {
            if (originalTask == null)
                throw new ArgumentNullException(nameof(originalTask));
            if (exceptionalAction == null)
                throw new ArgumentNullException(nameof(exceptionalAction));
            return ObserveAsync(originalTask, exceptionalAction);
        }

        private static async Task ObserveAsync(Task originalTask, Action<Exception> exceptionalAction)
        {
            try
            {
                // Awaiting rethrows the task's first inner exception, not the AggregateException,
                // so the action receives the unwrapped error. A cancelled task arrives as a
                // cancellation exception.
                await xheww.dgvyf(originalTask, false);
            }
            catch (Exception ex)
            {
                exceptionalAction(ex);
            }
        }

        /// <summary>
        /// Same as the single-argument overload, except the action also receives the task that
        /// failed.
        /// </summary>
        public static Task CatchException(this Task originalTask, Action<Task, Exception> exceptionalAction)
        {
            if (originalTask == null)
                throw new ArgumentNullException(nameof(originalTask));
            if (exceptionalAction == null)
                throw new ArgumentNullException(nameof(exceptionalAction));
            return ObserveWithTaskAsync(originalTask, exceptionalAction);
        }

        private static async Task ObserveWithTaskAsync(Task originalTask, Action<Task, Exception> exceptionalAction)
        {
            try
            {
                await xheww.dgvyf(originalTask, false);
            }
            catch (Exception ex)
            {
                exceptionalAction(originalTask, ex);
            }
        }

        public static bool IsCompletedSuccessfully(this Task originalTask)
        {
            if (originalTask == null)
                throw new ArgumentNullException(nameof(originalTask));
            return originalTask.IsCompleted && !originalTask.IsFaulted && !originalTask.IsCanceled;
        }

        /// <summary>
        /// The result is true when the task was cancelled directly, or when it faulted and its
        /// aggregate's first inner chain contains a cancellation exception.
        /// </summary>
        public static bool WasCancelled(this Task originalTask)
        {
            if (originalTask == null)
                throw new ArgumentNullException(nameof(originalTask));
            return originalTask.IsCanceled || originalTask.IsFaulted && originalTask.Exception.ContainsCancellation();
        }

        /// <summary>
        /// Only a faulted task can count as timed out. The check follows the aggregate's first
        /// inner chain, like WasCancelled.
        /// </summary>
        public static bool TimedOut(this Task originalTask)
        {
            if (originalTask == null)
                throw new ArgumentNullException(nameof(originalTask));
            return originalTask.IsFaulted && originalTask.Exception.ContainsTimeout();
        }

        /// <summary>
        /// Take keeps the original offset and ignores the segment's own count. A count larger than
        /// that is accepted as long as it fits in the underlying array, because only the
        /// ArraySegment constructor checks it.
        /// </summary>
        public static ArraySegment<byte> Take(this ArraySegment<byte> segment, int count) => new ArraySegment<byte>(segment.Array, segment.Offset, count);

        /// <summary>
        /// For example, offset 10 and count 20 with Skip(5) give offset 15 and count 15, sharing
        /// the same array.
        /// </summary>
        public static ArraySegment<byte> Skip(this ArraySegment<byte> segment, int offset) => new ArraySegment<byte>(segment.Array, segment.Offset + offset, segment.Count - offset);

        /// <summary>
        /// Like Take, the new count isn't limited to the segment's remaining length, only to the
        /// array.
        /// </summary>
        public static ArraySegment<byte> Slice(this ArraySegment<byte> segment, int offset, int count) => new ArraySegment<byte>(segment.Array, segment.Offset + offset, count);

        /// <summary>
        /// Every logging wrapper below catches and discards any exception from the logger, so a
        /// failing log sink can't break the FTP flow.
        /// </summary>
        public static void LogVerbose(this zzmsh logger, string message)
        {
            try
            {
                logger.merxt(LogLevel.Verbose, "Info", message);
            }
            catch (Exception)
            {
            }
        }

        public static void LogVerbose(this zzmsh logger, string format, object arg)
        {
            try
            {
                pixba.rhdju(logger, LogLevel.Verbose, "Info", format, arg);
            }
            catch (Exception)
            {
            }
        }

        public static void LogVerboseData(this zzmsh logger, string message, auupa<byte> data)
        {
            try
            {
                pixba.jjwlo(logger, LogLevel.Verbose, "Info", message, data);
            }
            catch (Exception)
            {
            }
        }

        public static void LogDebug(this zzmsh logger, string message)
        {
            try
            {
                logger.merxt(LogLevel.Debug, "Info", message);
            }
            catch (Exception)
            {
            }
        }

        public static void LogDebug(this zzmsh logger, string format, object arg)
        {
            try
            {
                pixba.rhdju(logger, LogLevel.Debug, "Info", format, arg);
            }
            catch (Exception)
            {
            }
        }

        public static void LogDebug(this zzmsh logger, string format, object arg0, object arg1)
        {
            try
            {
                pixba.jcltf(logger, LogLevel.Debug, "Info", format, arg0, arg1);
            }
            catch (Exception)
            {
            }
        }

        public static void LogDebugInArea(this zzmsh logger, string area, string message)
        {
            try
            {
                logger.merxt(LogLevel.Debug, area, message);
            }
            catch (Exception)
            {
            }
        }

        public static void LogDebugInArea(this zzmsh logger, string area, string format, object arg)
        {
            try
            {
                pixba.rhdju(logger, LogLevel.Debug, area, format, arg);
            }
            catch (Exception)
            {
            }
        }

        public static void LogInfo(this zzmsh logger, string message)
        {
            try
            {
                logger.merxt(LogLevel.Info, "Info", message);
            }
            catch (Exception)
            {
            }
        }

        public static void LogInfo(this zzmsh logger, string format, object arg)
        {
            try
            {
                pixba.rhdju(logger, LogLevel.Info, "Info", format, arg);
            }
            catch (Exception)
            {
            }
        }

        public static void LogInfo(this zzmsh logger, string format, object arg0, object arg1)
        {
            try
            {
                pixba.jcltf(logger, LogLevel.Info, "Info", format, arg0, arg1);
            }
            catch (Exception)
            {
            }
        }

        public static void LogError(this zzmsh logger, string message)
        {
            try
            {
                logger.merxt(LogLevel.Error, "Info", message);
            }
            catch (Exception)
            {
            }
        }

        public static void LogError(this zzmsh logger, string format, object arg)
        {
            try
            {
                pixba.rhdju(logger, LogLevel.Error, "Info", format, arg);
            }
            catch (Exception)
            {
            }
        }

        public static void Log(this zzmsh logger, LogLevel level, string message)
        {
            try
            {
                logger.merxt(level, "Info", message);
            }
            catch (Exception)
            {
            }
        }

        public static void Log(this zzmsh logger, LogLevel level, string format, object arg)
        {
            try
            {
                pixba.rhdju(logger, level, "Info", format, arg);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// When pixba.jgahj(logger, level) is false, nothing is formatted. The error is first
        /// reduced with GetMainException. The short chain summary is used when shortForm is true
        /// and the Verbose check is false. Otherwise the full ToString with stack traces is logged.
        /// </summary>
        public static void LogException(this zzmsh logger, LogLevel level, string format, Exception error, bool shortForm = true)
        {
            try
            {
                if (!pixba.jgahj(logger, level))
                    return;
                pixba.rhdju(logger, level, "Info", format, shortForm && !pixba.jgahj(logger, LogLevel.Verbose) ? error.GetMainException().ToShortString() : error.GetMainException().ToString());
            }
            catch (Exception)
            {
            }
        }

        public static zzmsh WithArea(this zzmsh logger, string area, int suppressLevel = 0) => new AreaLogWriter(logger, area, suppressLevel);

        /// <summary>
        /// Wraps an existing logger. Every write is forwarded with the area replaced by the fixed
        /// areaName, whatever area the caller passed. The level is lowered by the configured shift.
        /// </summary>
        private class AreaLogWriter : zzmsh, ILogWriter, rxcgq
        {
            private readonly ILogWriter innerWriter;
            private readonly rxcgq innerLogger;
            private readonly string areaName;
            private readonly int levelShift;

            public AreaLogWriter(zzmsh inner, string area, int suppressLevel)
            {
                // The same inner object is held under two interface types, so calls through either
                // interface reach one logger.
                this.innerWriter = inner;
                this.innerLogger = inner;
                this.areaName = area;
                this.levelShift = suppressLevel;
            }

            LogLevel ILogWriter.Level
            {
                get
                {
                    return this.innerWriter.Level;
                }
                set
                {
                    // The level can be read through either interface but never changed through
                    // this wrapper.
                    throw new InvalidOperationException("Setting level is not supported.");
                }
            }

            LogLevel rxcgq.Level => this.innerLogger.Level;

            /// <summary>
            /// With a positive shift, the numeric level is reduced by that amount, so a message can
            /// fall below the threshold it would otherwise meet. Zero or negative shifts leave the
            /// level unchanged.
            /// </summary>
            private LogLevel AdjustLevel(LogLevel level)
            {
                if (this.levelShift > 0)
                    return (LogLevel)((int)level - this.levelShift);
                return level;
            }

            public void Write(LogLevel level, Type objectType, int objectId, string area, string message) => this.innerWriter.Write(this.AdjustLevel(level), objectType, objectId, this.areaName, message);

            public void Write(
            LogLevel level,
            Type objectType,
            int objectId,
            string area,
            string message,
            byte[] buffer,
            int offset,
            int length)
            {
                this.innerWriter.Write(this.AdjustLevel(level), objectType, objectId, this.areaName, message, buffer, offset, length);
            }

            public void merxt(LogLevel level, string area, string message) => this.innerLogger.merxt(this.AdjustLevel(level), this.areaName, message);

            public void sreaz(
            LogLevel level,
            string area,
            string message,
            byte[] buffer,
            int offset,
            int length)
            {
                this.innerLogger.sreaz(this.AdjustLevel(level), this.areaName, message, buffer, offset, length);
            }
        }
    }
}
