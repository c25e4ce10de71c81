using System;

namespace QuameRio
{
    /// <summary>
    /// Base type, so one catch covers all GL failures, including BadOpenGLException.
    /// </summary>
    public class OpenGlException : Exception
    {
        public OpenGlException(string message) : base(message) { }
    }

    /// <summary>
    /// The driver's OpenGL is older than the renderer needs (3.0).
    /// </summary>
    public class BadOpenGLException : OpenGlException
    {
        public BadOpenGLException(string message) : base(message) { }
    }
}
