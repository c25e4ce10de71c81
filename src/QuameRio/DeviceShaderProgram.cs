/*
 * A disposable program contract exposing a numeric id and a string-keyed value map.
 */
using System;
using System.Collections.Generic;

namespace QuameRio
{
	public interface  DeviceShaderProgram : IDisposable
	{
		uint Id { get; }
		Dictionary<string, object> UniformDict { get; set; }
	}
}
