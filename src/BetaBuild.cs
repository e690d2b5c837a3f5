/*
 * Carries one release's id, version, whole-file hash and size, envelope text and chunks.
 */
using System;

namespace DrunLauncher {
    public sealed class BetaBuild {
        public string ReleaseId;
        public string Version;
        public string Sha256;
        public string Envelope;
        public long Size;
        public object[] Chunks;
    }
}
