/*
 * Builds the bodies of SFTP reply packets (hash, status, name listing and attributes), along with
 * the name entries and file attributes they carry, and runs a virtual shell subsystem for SSH
 * channels. Each reply passes its kind to the xzuka base and writes its body in gewdq through an
 * nkeyj writer. The name and attribute types also have reader constructors that read fields in the
 * same order they are written, and both directions branch on whether the protocol version is below
 * 4. The shell subsystem puts incoming channel data into an input pipe and runs a main process,
 * which lazily opens output and error pipes. A background thread drains each of those pipes into
 * the channel; the last thread to finish sends end-of-file and closes the channel once an exit
 * code is known. A small abstract base for SSH user authentication and a wrapper that creates an
 * inbound SSPI authentication object close the file.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Collections.Generic;
using System.Security;
using Rebex;
using Rebex.Security.Authentication;
using Rebex.Net;
using Rebex.Net.Servers;
using Rebex.Net.Protocols;
using Rebex.Net.Protocols.Ssh;
using Rebex.IO;
using System.Diagnostics;
namespace obdevio
{
    /// <summary>
    /// Reply that carries a hashing algorithm name and the hash bytes; the constructor stores the
    /// array reference as given.
    /// </summary>
    internal class SftpHashReply : xzuka
    {
        private readonly string algorithm;

        private readonly byte[] hashValues;

        public SftpHashReply(string hashingAlgorithmName, byte[] hashes)
            : base(wnznu.zinnw)
        {
            algorithm = hashingAlgorithmName;
            hashValues = hashes;
        }

        /// <summary>
        /// The algorithm name is written first and the hash bytes second.
        /// </summary>
        public override void gewdq(nkeyj writer)
        {
            writer.usrgg(algorithm);
            writer.xfite(hashValues);
        }
    }

    /// <summary>
    /// Status reply: a numeric code and a text message, exposed again through StatusCode and StatusMessage.
    /// </summary>
    internal class SftpStatusReply : xzuka
    {
        private readonly onijr statusCode;

        private readonly string statusMessage;

        /// <summary>
        /// Writes the code as an int, then the message, then a literal int 0 that follows the
        /// message on every call.
        /// </summary>
        public override void gewdq(nkeyj writer)
        {
            writer.nobss((int)statusCode);
            writer.usrgg(statusMessage);
            writer.nobss(0);
        }

        public SftpStatusReply(onijr code, string message)
            : base(wnznu.dwgrs)
        {
            statusCode = code;
            statusMessage = message;
        }

        public onijr StatusCode => statusCode;

        public string StatusMessage => statusMessage;
    }

    /// <summary>
    /// Listing reply: an entry count followed by that many entries, each written by SftpNameEntry.Write.
    /// </summary>
    internal class SftpNameReply : xzuka
    {
        private readonly List<SftpNameEntry> entries;

        /// <summary>
        /// The count is written before the entries, and the reader constructor relies on this: it
        /// reads the count first and then exactly that many entries.
        /// </summary>
        public override void gewdq(nkeyj writer)
        {
            writer.nobss(entries.Count);
            int index = 0;
            while (index < entries.Count)
            {
                entries[index].Write(writer);
                index++;
            }
        }

        public SftpNameReply(List<SftpNameEntry> items)
            : base(wnznu.jniog)
        {
            entries = items;
        }

        /// <summary>
        /// Convenience form for a one-entry listing; the list is sized for a single item.
        /// </summary>
        public SftpNameReply(SftpNameEntry item)
            : base(wnznu.jniog)
        {
            entries = new List<SftpNameEntry>(1);
            entries.Add(item);
        }

        /// <summary>
        /// Reads the count, then that many entries parsed with the given version. A count of zero
        /// gives an empty list; a negative count makes the List constructor throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public SftpNameReply(nkeyj reader, int version)
            : base(wnznu.jniog)
        {
            int count = reader.strvm();
            entries = new List<SftpNameEntry>(count);
            int index = 0;
            while (true)
            {
                if (index < count)
                {
                    entries.Add(new SftpNameEntry(reader, version));
                    index++;
                    continue;
                }
                break;
            }
        }
    }

    /// <summary>
    /// Attribute reply wrapping a single SftpAttributes, written or read with the given protocol version.
    /// </summary>
    internal class SftpAttributesReply : xzuka
    {
        private readonly SftpAttributes itemAttributes;

        /// <summary>
        /// The body is just the attributes, written with the version stored inside them.
        /// </summary>
        public override void gewdq(nkeyj writer)
        {
            itemAttributes.Write(writer);
        }

        public SftpAttributesReply(SftpAttributes attributes)
            : base(wnznu.gxlgf)
        {
            itemAttributes = attributes;
        }

        /// <summary>
        /// Parses a single attributes block from the reader, as laid out for this version.
        /// </summary>
        public SftpAttributesReply(nkeyj reader, int version)
            : base(wnznu.gxlgf)
        {
            itemAttributes = new SftpAttributes(reader, version);
        }
    }

    /// <summary>
    /// One listing entry: a file name, a long name that is only used below version 4, and optional
    /// attributes.
    /// </summary>
    internal class SftpNameEntry
    {
        private readonly int protocolVersion;

        private readonly string fileName;

        private readonly string longName;

        private readonly SftpAttributes itemAttributes;

        /// <summary>
        /// When the attributes are null, it writes a zero flags word and, from version 4 on, a type
        /// byte of 5. The SftpAttributes reader consumes exactly these fields for zero flags, so a
        /// placeholder entry still parses.
        /// </summary>
        public void Write(nkeyj writer)
        {
            writer.usrgg(fileName);
            if (protocolVersion < 4)
            {
                writer.usrgg(longName);
            }
            if (itemAttributes != null)
            {
                itemAttributes.Write(writer);
            }
            else
            {
                writer.bppwx(0u);
                if (protocolVersion >= 4)
                {
                    writer.acmzq(5);
                }
            }
        }

        /// <summary>
        /// Size estimate for the entry: name length, plus the fixed 48 from EstimatedSize, plus the long
        /// name below version 4.
        /// </summary>
        public int EstimatedSize
        {
            // Worked example: the name "a.txt" (5 characters) with a 40-character long name under
            // version 3 gives 5 + 48 + 40 = 93. Under version 4 the same entry gives 53.
            get
            {
                int length = fileName.Length + (itemAttributes?.EstimatedSize ?? 48);
                if (protocolVersion < 4)
                {
                    length += longName.Length;
                }
                return length;
            }
        }

        /// <summary>
        /// The version comes from the attributes, so the attributes must not be null here; the
        /// constructor dereferences them.
        /// </summary>
        public SftpNameEntry(string filename, string longname, SftpAttributes attributes)
        {
            protocolVersion = attributes.ProtocolVersion;
            fileName = filename;
            longName = longname;
            itemAttributes = attributes;
        }

        /// <summary>
        /// Gives an entry with no attributes whose long name equals the path; Write then emits
        /// placeholder attributes for it.
        /// </summary>
        public SftpNameEntry(int version, string path)
        {
            protocolVersion = version;
            fileName = path;
            longName = path;
        }

        /// <summary>
        /// Mirrors Write. From version 4 on, longName stays null. Attributes are always read, so an
        /// entry parsed here never has null attributes.
        /// </summary>
        public SftpNameEntry(nkeyj reader, int version)
        {
            protocolVersion = version;
            fileName = reader.izqug();
            if (version < 4)
            {
                longName = reader.izqug();
            }
            itemAttributes = new SftpAttributes(reader, version);
        }
    }

    /// <summary>
    /// File attributes whose optional fields are present only when the matching bit is set in
    /// validFlags. The wire layout differs below version 4 and from version 4 on.
    /// </summary>
    internal class SftpAttributes
    {
        private int protocolVersion;

        /// <summary>
        /// Decides which optional fields Write emits and which fields the reader constructor
        /// consumes.
        /// </summary>
        private readonly xoqch validFlags;

        private readonly gxppd itemType;

        private readonly long itemSize;

        private readonly int ownerUid;

        private readonly int groupGid;

        private readonly string owner;

        private readonly string group;

        private readonly uint permissionBits;

        private readonly long accessSeconds;

        private readonly int accessNanoseconds;

        private readonly long createSeconds;

        private readonly int createNanoseconds;

        private readonly long modifySeconds;

        private readonly int modifyNanoseconds;

        /// <summary>
        /// Below version 4: numeric uid/gid, and only access and modify times as 32-bit seconds.
        /// From version 4: a type byte, owner and group names, and 64-bit seconds for access,
        /// creation and modification. Each of those times can be followed by nanoseconds,
        /// controlled by one shared flag.
        /// </summary>
        public void Write(nkeyj writer)
        {
            writer.bppwx((uint)validFlags);
            if (protocolVersion >= 4)
            {
                writer.acmzq((byte)itemType);
            }
            if ((validFlags & xoqch.jlnli) != 0)
            {
                writer.deuwz(itemSize);
            }
            if ((validFlags & xoqch.leyih) != 0)
            {
                if (protocolVersion < 4)
                {
                    writer.nobss(ownerUid);
                    writer.nobss(groupGid);
                }
                else
                {
                    writer.usrgg(owner);
                    writer.usrgg(group);
                }
            }
            if ((validFlags & xoqch.jzebl) != 0)
            {
                writer.bppwx(permissionBits);
            }
            if (protocolVersion < 4)
            {
                if ((validFlags & xoqch.zufqv) != 0)
                {
                    // The 64-bit seconds are clamped into the uint range. For example, -5 becomes
                    // 0 and 5000000000 becomes 4294967295, so out-of-range times never wrap.
                    writer.bppwx((uint)Math.Min(uint.MaxValue, Math.Max(0L, accessSeconds)));
                    writer.bppwx((uint)Math.Min(uint.MaxValue, Math.Max(0L, modifySeconds)));
                }
            }
            else
            {
                if ((validFlags & xoqch.zufqv) != 0)
                {
                    writer.deuwz(accessSeconds);
                    if ((validFlags & xoqch.zzwky) != 0)
                    {
                        writer.nobss(accessNanoseconds);
                    }
                }
                if ((validFlags & xoqch.vjhkz) != 0)
                {
                    writer.deuwz(createSeconds);
                    if ((validFlags & xoqch.zzwky) != 0)
                    {
                        writer.nobss(createNanoseconds);
                    }
                }
                if ((validFlags & xoqch.cdlxy) != 0)
                {
                    writer.deuwz(modifySeconds);
                    if ((validFlags & xoqch.zzwky) != 0)
                    {
                        writer.nobss(modifyNanoseconds);
                    }
                }
            }
        }

        public int ProtocolVersion => protocolVersion;

        public int EstimatedSize => 48;

        /// <summary>
        /// The DateTimes are split into seconds and nanoseconds through the ptvdx helpers. The
        /// flags are ANDed with a fixed mask before being stored, so any bits it clears are never
        /// written.
        /// </summary>
        public SftpAttributes(int version, xoqch flags, long size, int ownerId, int groupId, string ownerName, string groupName, uint permissions, gxppd type, DateTime created, DateTime accessed, DateTime modified)
        {
            protocolVersion = version;
            validFlags = flags & (xoqch)2147483583u;
            itemType = type;
            itemSize = size;
            owner = ownerName;
            group = groupName;
            ownerUid = ownerId;
            groupGid = groupId;
            permissionBits = permissions;
            createSeconds = ptvdx.fvowv(created);
            createNanoseconds = ptvdx.ydtyv(created);
            accessSeconds = ptvdx.fvowv(accessed);
            accessNanoseconds = ptvdx.ydtyv(accessed);
            modifySeconds = ptvdx.fvowv(modified);
            modifyNanoseconds = ptvdx.ydtyv(modified);
        }

        /// <summary>
        /// Reads attributes in exactly the order Write writes them. Fields whose flag is clear keep
        /// their default of zero or null.
        /// </summary>
        public SftpAttributes(nkeyj reader, int version)
        {
            protocolVersion = version;
            // The flags word is read first, because every later field depends on it.
            validFlags = (xoqch)reader.abunc();
            if (protocolVersion >= 4)
            {
                itemType = (gxppd)reader.isvyq();
            }
            if ((validFlags & xoqch.jlnli) != 0)
            {
                itemSize = reader.ypfhq();
            }
            if ((validFlags & xoqch.leyih) != 0)
            {
                if (protocolVersion < 4)
                {
                    ownerUid = reader.strvm();
                    groupGid = reader.strvm();
                }
                else
                {
                    owner = reader.ropxr();
                    group = reader.ropxr();
                }
            }
            if ((validFlags & xoqch.jzebl) != 0)
            {
                permissionBits = reader.abunc();
            }
            // Below version 4 only access and modify seconds exist, so parsing stops here and the
            // create fields stay zero.
            if (protocolVersion < 4)
            {
                if ((validFlags & xoqch.zufqv) != 0)
                {
                    accessSeconds = reader.abunc();
                    modifySeconds = reader.abunc();
                }
                return;
            }
            if ((validFlags & xoqch.zufqv) != 0)
            {
                accessSeconds = reader.ypfhq();
                if ((validFlags & xoqch.zzwky) != 0)
                {
                    // Clamping keeps the value within one second's worth of nanoseconds. For
                    // example, 1500000000 becomes 999999999, so the cast to int cannot overflow.
                    accessNanoseconds = (int)Math.Min(reader.abunc(), 999999999u);
                }
            }
            if ((validFlags & xoqch.vjhkz) != 0)
            {
                createSeconds = reader.ypfhq();
                if ((validFlags & xoqch.zzwky) != 0)
                {
                    createNanoseconds = (int)Math.Min(reader.abunc(), 999999999u);
                }
            }
            if ((validFlags & xoqch.cdlxy) != 0)
            {
                modifySeconds = reader.ypfhq();
                if ((validFlags & xoqch.zzwky) != 0)
                {
                    modifyNanoseconds = (int)Math.Min(reader.abunc(), 999999999u);
                }
            }
            // The fields for these two flags are read and then discarded, so the reader ends up
            // past the whole attributes block.
            if ((validFlags & xoqch.caxri) != 0)
            {
                reader.dxhwf();
            }
            if ((validFlags & xoqch.dsqvk) != 0)
            {
                reader.abunc();
            }
        }

        public xoqch Flags => validFlags;

        public gxppd FileType => itemType;

        public long Size => itemSize;

        public int OwnerId => ownerUid;

        public int GroupId => groupGid;

        public uint Permissions => permissionBits;

        /// <summary>
        /// Rebuilds the DateTime from the stored seconds and nanoseconds. Fields that were never
        /// read are still zero and are converted as such.
        /// </summary>
        public DateTime CreationTime => ptvdx.qjcwa(createSeconds, createNanoseconds);

        public DateTime AccessTime => ptvdx.qjcwa(accessSeconds, accessNanoseconds);

        public DateTime ModificationTime => ptvdx.qjcwa(modifySeconds, modifyNanoseconds);
    }

    /// <summary>
    /// Virtual shell run over an SSH channel: Initialize creates the main process, Start runs it,
    /// and output and error streams are forwarded by background sender threads.
    /// </summary>
    internal class VirtualShellSubsystem : ISubsystem, lmkan
    {
        /// <summary>
        /// How long Shutdown waits for the main process to exit after asking it to stop.
        /// </summary>
        private const int StopWaitMilliseconds = 1000;

        private const int KillWaitMilliseconds = 1000;

        /// <summary>
        /// Guards creation of the output and error pipes, the sender count and the exit code.
        /// </summary>
        private readonly object syncRoot;

        private readonly string subsystem;

        private readonly aowlt serverContext;

        private readonly ShellType shellType;

        private iuvde inputPipe;

        private Stream inputWriter;

        private Stream inputReader;

        private iuvde outputPipe;

        private iuvde errorPipe;

        /// <summary>
        /// Number of sender threads still running; the thread that brings it to zero sends
        /// end-of-file and may close the channel.
        /// </summary>
        private int activeSenders;

        /// <summary>
        /// Stays null until OnProcessExited records the main process's exit code.
        /// </summary>
        private int? exitCode;

        private IOutgoingChannel channel;

        private lrvzj terminal;

        private ntvoz mainProcess;

        /// <summary>
        /// Set only while yaeak runs a child, so that Shutdown can stop it too.
        /// </summary>
        private ntvoz childProcess;

        private Thread errorThread;

        private Thread outputThread;

        /// <summary>
        /// Makes sender threads give up on a buffer they have only partly sent.
        /// </summary>
        private bool shuttingDown;

        /// <summary>
        /// Guarded by locking inputWriter. Once it is set, Process drops incoming data instead of
        /// writing to a closed stream.
        /// </summary>
        private bool inputClosed;

        private string terminalType;

        private int terminalColumns;

        private int terminalRows;

        private readonly uxsfh fileSystem;

        private string currentDirectory;

        private readonly Dictionary<string, string> variables;

        /// <summary>
        /// If the context supplies no file system, a pjpir instance is used. HOME keeps the
        /// configured path even when it is not a directory, but the working directory falls back to
        /// "/". For example, a missing "/home/u" gives HOME="/home/u" and PWD="/".
        /// </summary>
        public VirtualShellSubsystem(aowlt context, ShellType type, string subsystemName)
        {
            syncRoot = new object();
            variables = new Dictionary<string, string>();
            serverContext = context;
            subsystem = subsystemName;
            shellType = type;
            fileSystem = context.rseqy();
            if (fileSystem == null)
            {
                fileSystem = new pjpir();
            }
            currentDirectory = context.umezz();
            variables["HOME"] = currentDirectory;
            kbagv homeItem = fileSystem.kpldq(currentDirectory);
            if (homeItem == null || homeItem.svhxq != ItemType.Directory)
            {
                currentDirectory = "/";
            }
            variables["USER"] = serverContext.fxjih;
            // These values come from the context settings through chlok, and the literal given is
            // the fallback for each.
            variables["SHELL"] = serverContext.chlok<string>(uzpdv.xdcab, "bash");
            variables["HOSTNAME"] = serverContext.chlok<string>(uzpdv.fycca, "localhost");
            variables["PWD"] = currentDirectory;
            variables["OSTYPE"] = serverContext.chlok<string>(uzpdv.nykgi, "Rebex Virtual Shell");
            variables["OSVERSION"] = serverContext.chlok<string>(uzpdv.kjwlz, "1.0");
        }

        public aowlt hpgvb => serverContext;

        string lmkan.fjbuq => subsystem;

        string ISubsystem.Name => "shell";

        int ISubsystem.InputBufferRemainingSpace => inputPipe.uvxwf;

        IOutgoingChannel lmkan.bjwkz => channel;

        /// <summary>
        /// Values are stored even before a terminal exists; they are applied when Initialize
        /// creates the terminal.
        /// </summary>
        void ISubsystem.SetTerminalInfo(string terminalName, int columns, int rows)
        {
            terminalType = terminalName;
            terminalColumns = columns;
            terminalRows = rows;
            ApplyTerminalInfo();
        }

        /// <summary>
        /// Does nothing until a terminal exists, so TERM, COLUMNS and ROWS are only set once
        /// terminal information has been applied to a real terminal.
        /// </summary>
        private void ApplyTerminalInfo()
        {
            if (terminal != null)
            {
                terminal.guyxz(terminalType, terminalColumns, terminalRows);
                variables["TERM"] = terminalType;
                variables["COLUMNS"] = terminalColumns.ToString();
                variables["ROWS"] = terminalRows.ToString();
            }
        }

        /// <summary>
        /// Must run before Start, because it creates mainProcess and Start uses it. A terminal is
        /// created only if SetTerminalInfo has already supplied a terminal type.
        /// </summary>
        void ISubsystem.Initialize(IOutgoingChannel outgoingChannel, string command)
        {
            channel = outgoingChannel;
            variables["SSH_CLIENT"] = channel.RemoteSoftwareIdentifier;
            inputPipe = new iuvde(131072);
            // Each time the shell consumes input, the channel window is adjusted so the client can
            // send more.
            inputPipe.agcbu += OnInputConsumed;
            inputWriter = inputPipe.ukkew;
            inputReader = inputPipe.omgdx;
            if (mainProcess == null)
            {
                if (command == null)
                {
                    serverContext.kagpb(LogLevel.Debug, "Starting 'shell' subsystem.");
                }
                else
                {
                    serverContext.kagpb(LogLevel.Debug, "Starting 'exec' subsystem for: {0}.", command);
                }
                mainProcess = new uebwc(this, command);
            }
            if (terminalType != null)
            {
                terminal = new lrvzj(this);
                ApplyTerminalInfo();
            }
        }

        /// <summary>
        /// The exit handler is attached before the process is started, so it is already in place
        /// for the whole run.
        /// </summary>
        void ISubsystem.Start()
        {
            mainProcess.kohcc += OnProcessExited;
            mainProcess.gazqg();
        }

        Stream lmkan.umeob()
        {
            return inputReader;
        }

        /// <summary>
        /// On first use it creates the output pipe and starts its sender thread; later calls return
        /// the same write stream. The counter is raised under the lock, so exit handling sees the
        /// new sender.
        /// </summary>
        Stream lmkan.dbtur()
        {
            lock (syncRoot)
            {
                if (outputPipe == null)
                {
                    activeSenders++;
                    outputPipe = new iuvde(16384);
                    outputThread = new Thread(SendOutput);
                    outputThread.IsBackground = true;
                    outputThread.Name = Thread.CurrentThread.Name + ".OutputSender";
                    outputThread.Start();
                }
                return outputPipe.ukkew;
            }
        }

        Stream lmkan.swnbw()
        {
            lock (syncRoot)
            {
                if (errorPipe == null)
                {
                    activeSenders++;
                    errorPipe = new iuvde(16384);
                    errorThread = new Thread(SendErrors);
                    errorThread.IsBackground = true;
                    errorThread.Name = Thread.CurrentThread.Name + ".ErrorSender";
                    errorThread.Start();
                }
                return errorPipe.ukkew;
            }
        }

        private void OnInputConsumed(object sender, EventArgs e)
        {
            channel.AdjustWindow();
        }

        /// <summary>
        /// Copies a stream to the channel until the stream ends or is disposed, resending the rest
        /// of each chunk after a partial send. For example, if 16384 bytes are read and Send
        /// accepts 10000, the next try sends 6384 bytes starting at offset 10000.
        /// </summary>
        private void SendToChannel(int? dataType, Stream source)
        {
            byte[] buffer = new byte[16384];
            bool finished = false;
            try
            {
                while (true)
                {
                    int count;
                    try
                    {
                        count = source.Read(buffer, 0, buffer.Length);
                    }
                    catch (ObjectDisposedException)
                    {
                        finished = true;
                        break;
                    }
                    if (count == 0)
                    {
                        finished = true;
                        break;
                    }
                    int startTicks = Environment.TickCount;
                    int offset = 0;
                    while (true)
                    {
                        int sent;
                        if (dataType.HasValue)
                        {
                            sent = channel.Send(dataType.Value, buffer, offset, count);
                        }
                        else
                        {
                            sent = channel.Send(buffer, offset, count);
                        }
                        if (sent == count)
                        {
                            break;
                        }
                        offset += sent;
                        count -= sent;
                        // If shutdown starts during a partial send, the rest of the chunk is
                        // dropped and the thread finishes.
                        if (shuttingDown)
                        {
                            finished = true;
                            break;
                        }
                        int elapsed = Environment.TickCount - startTicks;
                        // Gives up when one chunk has taken more than 180000 ms (three minutes) to
                        // send.
                        if (elapsed > 180000)
                        {
                            serverContext.kagpb(LogLevel.Info, "Timed out while sending data, closing channel.");
                            finished = true;
                            break;
                        }
                        if (sent == 0)
                        {
                            // If no progress is made for over 5000 ms while the channel is
                            // closing, the thread stops instead of waiting for the full timeout.
                            // Otherwise it sleeps 1 ms between tries that send nothing.
                            if (elapsed > 5000 && channel.Closing)
                            {
                                serverContext.kagpb(LogLevel.Info, "Timed out while sending data through half-closed channel.");
                                finished = true;
                                break;
                            }
                            Thread.Sleep(1);
                        }
                    }
                    if (finished)
                    {
                        break;
                    }
                }
                // The counter and the exit code are read together under the lock. If the process
                // has not exited yet, OnProcessExited closes the channel later, once it sees no
                // senders left.
                if (finished)
                {
                    bool lastSender;
                    int? code;
                    lock (syncRoot)
                    {
                        activeSenders--;
                        lastSender = (activeSenders == 0);
                        code = exitCode;
                    }
                    if (lastSender)
                    {
                        channel.EndOfFile();
                        if (code.HasValue)
                        {
                            channel.Close(code);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from reading or sending are passed to the context together with the
                // channel, and the counter is left as it was.
                serverContext.hrvtt(channel, ex);
            }
        }

        /// <summary>
        /// The lock on inputWriter orders this write against the close in EndOfFile and Shutdown.
        /// Data that arrives after either of them is dropped without error.
        /// </summary>
        void ISubsystem.Process(byte[] data, int offset, int count)
        {
            jmlxy.eecxe(data, offset, count);
            lock (inputWriter)
            {
                if (!inputClosed)
                {
                    inputWriter.Write(data, offset, count);
                }
            }
        }

        /// <summary>
        /// The flag is set under the lock before Close, so a concurrent Process call sees it and
        /// skips the write.
        /// </summary>
        void ISubsystem.EndOfFile()
        {
            lock (inputWriter)
            {
                inputClosed = true;
            }
            inputWriter.Close();
        }

        /// <summary>
        /// Order: close input, stop the child and then the main process, wait up to
        /// StopWaitMilliseconds, call egzyw on every pipe, and call vbean on both processes only if
        /// the main process did not exit in time. The child is copied to a local because yaeak
        /// clears the field.
        /// </summary>
        void ISubsystem.Shutdown()
        {
            lock (inputWriter)
            {
                inputClosed = true;
                shuttingDown = true;
            }
            inputWriter.Close();
            ntvoz child = childProcess;
            if (child != null)
            {
                child.wmokb();
            }
            mainProcess.wmokb();
            bool exited = mainProcess.gfnbi(StopWaitMilliseconds);
            inputPipe.egzyw();
            lock (syncRoot)
            {
                if (outputPipe != null)
                {
                    outputPipe.egzyw();
                }
                if (errorPipe != null)
                {
                    errorPipe.egzyw();
                }
            }
            if (!exited)
            {
                if (child != null)
                {
                    child.vbean();
                }
                mainProcess.vbean();
            }
        }

        /// <summary>
        /// Closing the pipes' write ends lets each sender read end-of-stream and finish. If no
        /// sender thread was ever started, the channel is closed here directly.
        /// </summary>
        private void OnProcessExited(object sender, EventArgs e)
        {
            bool noSenders;
            lock (syncRoot)
            {
                if (outputPipe != null)
                {
                    outputPipe.ukkew.Close();
                }
                if (errorPipe != null)
                {
                    errorPipe.ukkew.Close();
                }
                exitCode = mainProcess.jipet;
                noSenders = (activeSenders == 0);
            }
            if (noSenders)
            {
                channel.Close(mainProcess.jipet);
            }
        }

        /// <summary>
        /// Setting the working directory also updates PWD, so the variable always matches the
        /// directory.
        /// </summary>
        string lmkan.gnavs
        {
            get
            {
                return currentDirectory;
            }
            set
            {
                currentDirectory = value;
                variables["PWD"] = value;
            }
        }

        uxsfh lmkan.ctvob => fileSystem;

        Dictionary<string, string> lmkan.swyeg => variables;

        lrvzj lmkan.iodfd => terminal;

        bool lmkan.xscov => terminalType != null;

        /// <summary>
        /// For the Scp shell type this returns true for every command; otherwise it returns true
        /// only for the exact text "exit".
        /// </summary>
        bool lmkan.srawl(string command)
        {
            if (shellType == ShellType.Scp)
            {
                return true;
            }
            if (command == "exit")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs the child to completion with no timeout and returns its exit code. The field is
        /// cleared in finally, even when starting or waiting throws.
        /// </summary>
        int lmkan.yaeak(ntvoz process)
        {
            try
            {
                childProcess = process;
                process.gazqg();
                process.gfnbi(Timeout.Infinite);
                return process.jipet;
            }
            finally
            {
                childProcess = null;
            }
        }

        /// <summary>
        /// With a null data type, SendToChannel uses the plain Send overload.
        /// </summary>
        private void SendOutput()
        {
            SendToChannel(null, outputPipe.omgdx);
        }

        private void SendErrors()
        {
            // Error data is sent with data type 2 through the typed Send overload.
            SendToChannel(2, errorPipe.omgdx);
        }
    }

    /// <summary>
    /// Base for the SSH user authentication service. The constants are the standard SSH
    /// authentication method names.
    /// </summary>
    internal abstract class SshUserAuthenticationBase
    {
        public const string MethodNone = "none";

        public const string MethodKeyboardInteractive = "keyboard-interactive";

        public const string MethodPassword = "password";

        public const string MethodPublicKey = "publickey";

        public abstract bool ProcessPacket(elgps messageType, nkeyj reader);

        public abstract jmyos CreateAuthenticatedService();

        /// <summary>
        /// Empty by default; subclasses may override it.
        /// </summary>
        public virtual void lfbri()
        {
        }

        public virtual string UserName => null;

        protected SshUserAuthenticationBase()
        {
        }
    }

    /// <summary>
    /// Holds an inbound SSPI authentication for the given package and target, with mutual
    /// authentication required. GetAuthentication returns the same instance on every call.
    /// </summary>
    internal class SspiAuthenticationContext
    {
        private SspiAuthentication authentication;

        public SspiAuthentication GetAuthentication()
        {
            return authentication;
        }

        public SspiAuthenticationContext(string package, string targetName)
        {
            authentication = new SspiAuthentication(package, SspiCredentialUsage.Inbound, SspiDataRepresentation.Native, targetName, SspiRequirements.MutualAuthentication, null, null, null);
        }
    }
}
