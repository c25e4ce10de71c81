/*
 * Lists three cursor kinds: default, clickable and text input.
 */
namespace QuameRio
{
    public enum CursorType
    {
        Default,
        Clickable,
        TextInput
    }
}
