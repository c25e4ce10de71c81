/*
 * Wraps a CustomShader built from the device target's OpenGL capabilities and forwards its id and
 * uniform dictionary. Dispose releases the shader and clears the reference, so Id reads 0
 * afterwards and repeated Dispose calls do nothing.
 */
using System.Collections.Generic;

namespace QuameRio
{
    public class OpenGlShaderProgram : QuameRio.DeviceShaderProgram, System.IDisposable
    {
        public uint Id => (uint)(GlShader?.Id ?? 0);
        public Dictionary<string, object> UniformDict {
            get => GlShader.UniformDict;
            set => GlShader.UniformDict = value;
        }

        /// <summary>
        /// direct access to the underlying GL shader
        /// </summary>
        public CustomShader GlShader { get; private set; }

        public OpenGlShaderProgram(DeviceTarget deviceTarget, string name, string source)
        {
            GlShader = new CustomShader(deviceTarget.OpenGlCapabilities, name, source);
        }

        public void Dispose()
        {
            GlShader?.Dispose();
            GlShader = null;
        }
    }
}
