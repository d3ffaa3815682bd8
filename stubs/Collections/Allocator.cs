// Stand-in for Unity.Collections: the Allocator enum that Netcode's buffers take.
namespace Unity.Collections;

public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
