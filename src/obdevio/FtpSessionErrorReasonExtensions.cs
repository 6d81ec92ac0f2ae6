/*
 * Maps an mzmtr value to a message, with fixed texts for sibwl and qvrlp and a four-digit hex
 * number for others.
 */
using Rebex.Net;
using System.Net.Sockets;

namespace obdevio {
internal static class FtpSessionErrorReasonExtensions {
	public static string GetMessage(this mzmtr status) {
		switch (status) {
		case mzmtr.sibwl:
			return "Internal server error.";
		case mzmtr.qvrlp:
			return "Failed to send FTP response.";
		default:
			return zwsqb.ilcsh("Unknown reason 0x{0:X4}.", (int)status);
		}
	}
}
}
