/*
 * Describes a built-in sound: its id, its labels, and Synth, which returns generated samples.
 */
using System;
using System.Windows.Forms;

namespace Valroria {
    /// <summary>A built-in sound that ships with the app, synthesised in code.</summary>
    class SoundPreset {
        public string Id, Name, Description;
        public System.Func<float[]> Synth;
    }
}
