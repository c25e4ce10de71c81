/*
 * Turns a message into one line of text by acting as the writer that the message's Serialize calls
 * back into. Each item goes through Name, which adds the ", " separator and, outside arrays, the
 * "name: " prefix. Object opens braces and calls Serialize on this same writer, so nested messages
 * recurse. Two pieces of state steer the layout: _first marks the start of a brace or bracket, and
 * the _inArray stack says whether the innermost open container is an array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Messaging {
  // Writes a message as one line of text for logs: Type {Name: "x", Count: 3, Items: [{...}, {...}], Sub: null}.
  public class StringMessageWriter : IMessageWriter {
    private StringBuilder _sb = new StringBuilder();
    private Stack<bool> _inArray = new Stack<bool>();
    private bool _first = true;

    public static string MessageToStringForLog(IMessage message) {
      var writer = new StringMessageWriter();
      writer._sb.Append(message.MessageTypeName).Append(' ');
      writer.Object(message);
      return writer._sb.ToString();
    }
    private StringBuilder Name(string name) {
      if (!_first) {
        _sb.Append(", ");
      }
      _first = false;
      // Names are shown at object level and dropped at array level, so Items: [{A: 1}, {A: 2}] has
      // unnamed elements whose own fields are named again.
      if (_inArray.Count == 0 || !_inArray.Peek()) {
        _sb.Append(name).Append(": ");
      }
      return _sb;
    }
    private void Object(IMessage value) {
      _sb.Append('{');
      _inArray.Push(false);
      _first = true;
      value.Serialize(this);
      _inArray.Pop();
      // Once the closing brace is added the object counts as written, so the next sibling gets a
      // separator.
      _first = false;
      _sb.Append('}');
    }
    public void WriteField(string name, string value) {
      if (value == null) {
        Name(name).Append("null");
      } else {
        Name(name).Append('"').Append(value).Append('"');
      }
    }
    public void WriteField(string name, bool value) {
      Name(name).Append(value ? "true" : "false");
    }
    public void WriteField(string name, int value) {
      Name(name).Append(value.ToString(CultureInfo.InvariantCulture));
    }
    public void WriteField(string name, long value) {
      Name(name).Append(value.ToString(CultureInfo.InvariantCulture));
    }
    public void WriteField(string name, double value) {
      Name(name).Append(value.ToString("R", CultureInfo.InvariantCulture));
    }
    public void WriteField(string name, Guid value) {
      Name(name).Append(value.ToString());
    }
    public void WriteField(string name, Sooid value) {
      Name(name).Append(value.ToString());
    }
    public void WriteObject(string name, IMessage value) {
      if (value == null) {
        Name(name).Append("null");
      } else {
        Name(name);
        Object(value);
      }
    }
    public void BeginArray(string name) {
      Name(name).Append('[');
      _inArray.Push(true);
      _first = true;
    }
    public void EndArray(string name) {
      _inArray.Pop();
      _first = false;
      _sb.Append(']');
    }
  }
}
