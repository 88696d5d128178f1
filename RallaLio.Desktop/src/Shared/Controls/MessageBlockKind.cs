/*
 * Tells a message block holding plain text apart from one holding code.
 */
namespace RallaLio.Desktop.Shared.Controls;

internal enum MessageBlockKind
{
    Text,
    Code
}
