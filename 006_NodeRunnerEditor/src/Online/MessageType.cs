using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using NodeRunner.Data.Maps;

namespace NodeRunner.Editor.Online;

internal enum MessageType : byte
{
    // Endpoint only: the connection closed (never decoded from the wire)
    Closed,

    Hello,
    Refused,
    Welcome,
    Edit,
    Undo,
    Redo,
    Ack,
    Reject,
    Participants,
    Bye,
    UndoRequest,
    RedoRequest,
    Presence,
    Camera,
}
