/*
 * Immutable value holding one key or pointer event and its queue time.
 */
namespace SolvoVex.Desktop;

internal readonly record struct CompatibleInput(uint Key,bool Down,byte Buttons,int X,int Y,bool Pointer,long QueuedAt=0);
