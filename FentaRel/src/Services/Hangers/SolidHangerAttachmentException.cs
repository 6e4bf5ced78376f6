/*
 * An InvalidOperationException subtype whose only constructor takes a message.
 */
using System;

namespace FentaRel.Services.Hangers;

internal sealed class SolidHangerAttachmentException : InvalidOperationException
{
    internal SolidHangerAttachmentException(string message) : base(message) { }
}
