/*
 * Loops over buffered records while the header id matches, reading each one's mode byte; sending
 * does nothing.
 */
namespace Server {
    public static class UdpPackets {
        public static void UdpPacketSend(UdpServerSocket myServer) {

        }

        public static void UdpPacketRead(UdpServerSocket myServer) {
            byte operation = myServer.ReadBuffer.StartRead(12); // 96 bits, 12 bytes
            while (operation == myServer.HeaderId) {
                byte packetMode = myServer.ReadBuffer.Readu8();
                int endResult = myServer.ReadBuffer.EndRead(false);
                // A -1 from EndRead complements to 0; other results are truncated to one byte.
                operation = (byte)(endResult != -1 ? endResult : ~endResult);
            }
        }
    }
}
