/*
 * Declares a disposable source that reads bytes from a given position into a caller's buffer.
 */
using System;

namespace MovieSeeD
{
    internal interface IPcmSource : IDisposable
    {
        int Read(long position, byte[] buffer, int length);
    }
}
