using System;

namespace JalraVex.Services.Faces
{
    /// <summary>Thrown by face-engine entry points when the user hasn't signed in to Pilot.</summary>
    public sealed class PilotLoginRequiredException : InvalidOperationException
    {
        /// <summary>
        /// Derives from InvalidOperationException, so handlers catching that type also catch this.
        /// </summary>
        public PilotLoginRequiredException()
            : base("Face detection requires Pilot sign-in.") { }
    }
}
