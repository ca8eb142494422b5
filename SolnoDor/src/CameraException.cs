/*
 * Defines an exception type for camera failures whose three constructors pass an optional message
 * and inner exception to the base Exception.
 */
using System;

namespace SolnoDor {
    /// <summary>
    /// Camera exception class
    /// </summary>
    public class CameraException : Exception {
        public CameraException() {
        }

        public CameraException(String message)
            : base(message) {
        }

        public CameraException(String message, Exception inner)
            : base(message, inner) {
        }
    }
}
