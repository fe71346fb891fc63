/*
 * Enumerations naming room states and kinds, player status, and a three-level low-to-high setting.
 */
namespace Server {
    public enum RoomState {
        Lobby, InGame, MatchIntermission, Dead
    }
    public enum RoomType {
        Test, Custom, Party
    }

    public enum PlayerState {
        Waiting, InRoom
    }
    public enum LMode {
        Low, Medium, High
    }
}
