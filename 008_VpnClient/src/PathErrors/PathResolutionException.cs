/*
 * Exception that carries only a caller-supplied message, with no inner exception.
 */
using System;

        namespace PathErrors
    {
        class PathResolutionException : Exception
        {
            public PathResolutionException(string message) : base(message)
            {
            }
        }
    }
