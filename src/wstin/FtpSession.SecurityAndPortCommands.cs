/*
 * Serves the FTP commands AUTH, REST, PORT/EPRT, PASV/EPSV, PBSZ and PROT for one session, each
 * answering with an FTP reply on the control channel. AUTH upgrades the control channel to TLS,
 * and PBSZ and PROT are answered only once that channel is secure. PROT sets
 * dataState.IsProtected, which PORT and PASV read when they start a pending data connection. A
 * positive dataState.RestartOffset left by REST makes the next PORT or PASV fail and resets it.
 * The epsvAll flag set by "EPSV ALL" blocks PORT, EPRT and plain PASV for the rest of the session.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Rebex.Net.Servers;

namespace wstin
{
  // Handles connections and commands from the client session
  internal partial class FtpSession : IServerSession, IDisposable, IChannelInfo, IOutgoingChannel
  {
    // AUTH
    internal async Task AuthAsync(string mechanism)
    {
      // When control protection is disabled, AUTH is refused before the mechanism is even looked
      // at.
      if (controlProtection == FtpProtection.Disabled) {
        await SendResponseAsync(AuthDisabledReply).ConfigureAwait(false);
        return;
      }

      // "TLS" and "SSL" are the same request, matched without regard to case; any other mechanism
      // gets 504.
      if (StringUtil.EqualsIgnoreCase(mechanism, "TLS") || StringUtil.EqualsIgnoreCase(mechanism, "SSL")) {
        if (sslMode == SslMode.Implicit) {
          await SendResponseAsync(AuthDisabledReply).ConfigureAwait(false);
        }
        else if (controlChannel.IsSecure) {
          await SendResponseAsync("534 TLS already negotiated.").ConfigureAwait(false);
        }
        else if (login.IsLoggedIn) {
          await SendResponseAsync("503 Unable to negotiate TLS when already authenticated.").ConfigureAwait(false);
        }
        else if (certificates.Length == 0) {
          // With no server certificate no handshake can be offered, so the failure is logged and
          // the session stays on the plain channel.
          LogError("Unable to negotiate FTP over TLS (no server certificate).");
          await SendResponseAsync("550 Unable to negotiate secure channel.").ConfigureAwait(false);
        }
        else {
          // The 234 reply goes out on the plain channel before the handshake, because the client
          // starts TLS only after reading it.
          await SendResponseAsync("234 Switching to TLS.").ConfigureAwait(false);
          // On failure SecureControlConnectionAsync has already moved the session to EndingSession, so the command loop
          // ends after this command.
          await SecureControlConnectionAsync().ConfigureAwait(false);
        }
      }
      else {
        await SendResponseAsync("504 Authentication mechanism not supported.").ConfigureAwait(false);
      }
    }

    // REST
    internal async Task RestAsync(string argument)
    {
      // TryParse writes straight into dataState.RestartOffset and sets it to 0 on failure, so a
      // bad argument also clears an earlier offset. Negative numbers parse and are kept.
      if (!long.TryParse (argument, out dataState.RestartOffset)) {
        await SendResponseAsync(InvalidArgumentReply).ConfigureAwait(false);
        return;
      }

      await SendReplyAsync("350 Restarting at {0}.", dataState.RestartOffset).ConfigureAwait(false);
    }

    // PORT / EPRT
    internal async Task PortAsync(string command, string argument, bool extended)
    {
      // This runs before any check, so even a rejected command leaves no earlier data connection
      // pending.
      await DiscardPendingDataConnectionAsync(false).ConfigureAwait(false);

      // When the check returns false, this method sends no reply of its own and does nothing more.
      if (await CheckDataProtectionAsync().ConfigureAwait(false))
      {
        // Example: after "REST 100", PORT resets the offset to 0, answers with
        // CommandAfterRestReply naming "PORT" and opens nothing, so the client must send REST
        // again after PORT.
        if (dataState.RestartOffset > 0L) {
          // restarting out of blue is not allowed
          dataState.RestartOffset = 0L;

          await SendReplyAsync(CommandAfterRestReply, command).ConfigureAwait(false);
        }
        else
        {
          // After EPSV ALL, both PORT and EPRT are refused whatever their argument.
          if (epsvAll) {
            await SendResponseAsync(NotAllowedAfterEpsvAllReply).ConfigureAwait(false);
          }
          else
          {
            IPAddress address;
            int port;
            // EPRT carries the extended delimited form, while PORT carries the six comma-separated
            // numbers; both give one address and port.
            bool parsed = extended
              ? FtpUtil.ParseExtendedAddress (argument, out address, out port)
              : FtpUtil.ParsePortAddress (argument, out address, out port);

            if (!parsed) {
              await SendResponseAsync(InvalidArgumentReply).ConfigureAwait(false);
            }
            else
            {
              // Unless settings.FtpAllowForeignDataConnections allows it, the data connection may
              // only go back to the same address the control connection came from.
              if (!settings.FtpAllowForeignDataConnections && !address.Equals (controlChannel.RemoteEndPoint.Address)) {
                await SendResponseAsync("425 Connections to other hosts not allowed.").ConfigureAwait(false);
              }
              else
              {
                // Only on a secure control channel is a session ticket sent, ahead of the 200
                // reply.
                if (controlChannel.IsSecure) await controlChannel.SendSessionTicketAsync().ConfigureAwait(false);
                await SendReplyAsync("200 {0} OK.", command).ConfigureAwait(false);

                // IsProtected is a bool passed by value, so the protection level is fixed when the
                // connection starts; a later PROT does not change it.
                dataState.PendingConnection = StartDataConnection(DataConnectionMode.Active, dataState.IsProtected, new IPEndPoint (address, port));
              }
            }
          }
        }
      }
    }

    // PASV / EPSV
    internal async Task PasvAsync(string command, string argument, bool extended)
    {
      await DiscardPendingDataConnectionAsync(false).ConfigureAwait(false);

      if (await CheckDataProtectionAsync().ConfigureAwait(false))
      {
        if (dataState.RestartOffset > 0L) {
          // restarting out of blue is not allowed
          dataState.RestartOffset = 0L;

          await SendReplyAsync(CommandAfterRestReply, command).ConfigureAwait(false);
          return;
        }

        // Once EPSV ALL is set, plain PASV is refused but EPSV keeps working.
        if (epsvAll && !extended) {
          await SendResponseAsync(NotAllowedAfterEpsvAllReply).ConfigureAwait(false);
          return;
        }

        if (extended)
        {
          // The argument is matched case-sensitively, so "all" falls to the default 522. An empty
          // argument uses the control connection's family. "ALL" only sets the flag and opens no
          // listener.
          switch (argument)
          {
            case "1":
              if (controlChannel.LocalEndPoint.AddressFamily != AddressFamily.InterNetwork) {
                await SendResponseAsync("522 Network protocol not supported. Use (2).").ConfigureAwait(false);
                return;
              }
              break;
            case "2":
              if (controlChannel.LocalEndPoint.AddressFamily != AddressFamily.InterNetworkV6) {
                await SendResponseAsync("522 Network protocol not supported. Use (1).").ConfigureAwait(false);
                return;
              }
              break;
            case "ALL":
              epsvAll = true;
              await SendResponseAsync("200 EPSV OK.").ConfigureAwait(false);
              return;
            case "":
              break;
            default:
              await SendResponseAsync("522 Network protocol not supported. Use one of (1,2).").ConfigureAwait(false);
              return;
          }
        }
        else
        {
          // PASV takes no argument, and its 227 reply can carry only an IPv4 address, so it is
          // refused on an IPv6 control connection.
          if (argument.Length > 0) {
            await SendResponseAsync(InvalidArgumentReply).ConfigureAwait(false);
            return;
          }
          if (controlChannel.LocalEndPoint.AddressFamily == AddressFamily.InterNetworkV6) {
            await SendResponseAsync(PasvNotAllowedOnIpv6Reply).ConfigureAwait(false);
            return;
          }
        }

        // The listener uses the control connection's local address family and is bound to that
        // local address. On every later failure path it is released before the reply.
        passiveListener = new Socket (controlChannel.LocalEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        LogDebug("{0}::binding.", command);

        // Without a configured range any port may be used; Bind yields the bound port, and a
        // result of zero or less means no port was free.
        PortRange portRange = settings.FtpDataPortRange ?? PortRange.Any;
        int port = portRange.Bind (passiveListener, controlChannel.LocalEndPoint.Address);

        if (port <= 0) {
          ReleasePassiveListener(false);
          await SendResponseAsync("550 No free port available.").ConfigureAwait(false);
          return;
        }

        LogDebug("{0}::listening({1}).", command, passiveListener.LocalEndPoint);
        // A backlog of 1 is enough for the single data connection expected.
        passiveListener.Listen (1);

        if (controlChannel.IsSecure) await controlChannel.SendSessionTicketAsync().ConfigureAwait(false);
        if (extended) {
          // Only the port is sent; the client reuses the control connection's address. For
          // example, port 50000 gives "229 Entering Extended Passive Mode (|||50000|)".
          await SendReplyAsync("229 Entering Extended Passive Mode (|||{0}|)", port).ConfigureAwait(false);
        } else {
          // A configured server address overrides the local address in the reply only; the
          // listener stays bound as above.
          IPAddress address = settings.FtpServerAddress ?? controlChannel.LocalEndPoint.Address;

          // The optional resolver may replace the advertised address and port. A null task or a
          // null endpoint keeps the current values, while a non-IPv4 result or an exception ends
          // in 550.
          var resolver = settings.FtpGetServerEndPoint;
          if (resolver != null) {
            bool failed = false;

            try {
              var resolveTask = resolver (serverSession, new IPEndPoint (address, port));
              if (resolveTask != null) {
                var endPoint = await resolveTask.ConfigureAwait(false);
                if (endPoint != null) {
                  if (endPoint.AddressFamily != AddressFamily.InterNetwork) {
                    failed = true;

                    LogError("IPv4 address is required (got {0}).", endPoint.Address);
                  } else {
                    // Only the values advertised to the client change; the listener keeps the port
                    // chosen by Bind.
                    address = endPoint.Address;
                    port = endPoint.Port;
                  }
                }
              }
            }
            catch (Exception ex) {
              failed = true;

              LogException(LogLevel.Error, "An error occurred in custom PASV handler: {0}", ex, false);
            }

            if (failed) {
              ReleasePassiveListener(false);
              await SendResponseAsync("550 Port resolution failure.").ConfigureAwait(false);
              return;
            }
          }

          await SendReplyAsync("227 Entering Passive Mode ({0},{1},{2})", address.ToString().Replace('.', ','), port >> 8, port & 0xff).ConfigureAwait(false);
        }

        // No endpoint is given in passive mode because the client connects to the listener.
        dataState.PendingConnection = StartDataConnection(DataConnectionMode.Passive, dataState.IsProtected, null);
      }
    }

    // PBSZ
    internal async Task PbszAsync(string argument)
    {
      // Before the control channel is secured the command is refused: with 502 when TLS is
      // disabled, otherwise with the AUTH-expected reply.
      if (!controlChannel.IsSecure) {
        if (controlProtection == FtpProtection.Disabled) {
          await SendResponseAsync("502 'PBSZ' command disabled.").ConfigureAwait(false);
        } else {
          await SendResponseAsync(ExpectedAuthReply).ConfigureAwait(false);
        }
      }
      else if (argument == "0") {
        await SendResponseAsync("200 'PBSZ' OK.").ConfigureAwait(false);
      }
      else {
        await SendResponseAsync("501 Invalid buffer size.").ConfigureAwait(false);
      }
    }

    // PROT
    internal async Task ProtAsync(string command, string argument)
    {
      if (!controlChannel.IsSecure) {
        if (controlProtection == FtpProtection.Disabled) {
          await SendResponseAsync("502 'PROT' command disabled.").ConfigureAwait(false);
        } else {
          await SendResponseAsync(ExpectedAuthReply).ConfigureAwait(false);
        }
        return;
      }

      // The level letter is matched without regard to case. "C" clears protection and "P" sets
      // it, unless the data protection mode forbids that choice.
      switch (argument.ToUpperInvariant())
      {
        case "C":
          // Required mode forbids clear data and Disabled mode forbids private data. The 534 reply
          // echoes the argument as sent, for example "534 'PROT p' not allowed.". Other levels
          // such as "S" or "E" get 504.
          if (dataProtection == FtpProtection.Required) {
            await SendReplyAsync("534 '{0} {1}' not allowed.", command, argument).ConfigureAwait(false);
          } else {
            dataState.IsProtected = false;
            await SendResponseAsync("200 'PROT' OK.").ConfigureAwait(false);
          }
          break;
        case "P":
          if (dataProtection == FtpProtection.Disabled) {
            await SendReplyAsync("534 '{0} {1}' not allowed.", command, argument).ConfigureAwait(false);
          } else {
            dataState.IsProtected = true;
            await SendResponseAsync("200 'PROT' OK.").ConfigureAwait(false);
          }
          break;
        default:
          await SendReplyAsync("504 Protection level '{0}' not supported.", argument).ConfigureAwait(false);
          break;
      }
    }
  }
}
