/*
 * Declares callback types for handling an object in a numbered slot and for initializing from a
 * script record; the object handler answers with After, either Keep or Free.
 */
namespace Synolor.Core.Enemies;

public delegate After ObjectHandler(int slot, Synolor.Core.Objects.ObjectRecord record);
public delegate void ObjectInit(Synolor.Core.Stage.ScriptRecord record);

public enum After
{
    Keep,
    Free
}
