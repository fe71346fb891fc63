/*
 * The UDP side that CmdSystem and UdpPackets name: the buffer a datagram is read into, the header
 * byte that marks its messages and whether it runs. The program opens no UDP socket, so this
 * holds only those fields.
 */
namespace Server{
	public class UdpServerSocket
	{
		public ByteBuffer ReadBuffer;		//Incoming data.
		public byte HeaderId;				//The header in a packet to determine it's origin.
		public bool Status;					//The current status of the socket.
	}
}
