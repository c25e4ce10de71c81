/*
 * Stores fields by name, each with a list of values. Values finds a name's list or appends a new
 * one, so names keep their first-seen order and a repeated name collects all its values in one
 * list. SetField, MakeObjectField and Clone all add values through Values. Serialize walks the
 * lists in order, and Write picks the writer overload from each value's runtime type.
 */
using System;
using System.Collections.Generic;

namespace Messaging {
  // The fields a message class does not know, kept in arrival order and written back as they came
  // (a name set more than once is a repeated field).
  public sealed class DynamicMessage : IMessage, ICloneable {
    /// <summary>
    /// A list rather than a dictionary, so Serialize writes names in arrival order; each lookup
    /// scans every name.
    /// </summary>
    private List<KeyValuePair<string, List<object>>> _fields = new List<KeyValuePair<string, List<object>>>();

    public string MessageTypeName {
      get {
        return GetType().FullName;
      }
    }
    private List<object> Values(string name) {
      foreach (var f in _fields) {
        if (f.Key == name) {
          return f.Value;
        }
      }
      var values = new List<object>();
      _fields.Add(new KeyValuePair<string, List<object>>(name, values));
      return values;
    }
    public void SetField(string name, object value) {
      Values(name).Add(value);
    }
    public IMessage MakeObjectField(string name) {
      var m = new DynamicMessage();
      Values(name).Add(m);
      return m;
    }
    public object Clone() {
      var clone = new DynamicMessage();
      foreach (var f in _fields) {
        var values = clone.Values(f.Key);
        foreach (var v in f.Value) {
          var c = v as ICloneable;
          values.Add(c != null ? c.Clone() : v);
        }
      }
      return clone;
    }
    public void Serialize(IMessageWriter writer) {
      foreach (var f in _fields) {
        // Exactly one value goes out as a plain field. SetField("a", 1) called twice goes out as
        // BeginArray("a"), two WriteField("a", …) calls and EndArray("a").
        if (f.Value.Count == 1) {
          Write(writer, f.Key, f.Value[0]);
          continue;
        }
        writer.BeginArray(f.Key);
        foreach (var v in f.Value) {
          Write(writer, f.Key, v);
        }
        writer.EndArray(f.Key);
      }
    }
    private static void Write(IMessageWriter writer, string name, object v) {
      if (v is IMessage) {
        writer.WriteObject(name, (IMessage)v);
      } else if (v is bool) {
        writer.WriteField(name, (bool)v);
      } else if (v is int) {
        writer.WriteField(name, (int)v);
      } else if (v is long) {
        writer.WriteField(name, (long)v);
      } else if (v is double) {
        writer.WriteField(name, (double)v);
      } else if (v is Guid) {
        writer.WriteField(name, (Guid)v);
      } else if (v is Sooid) {
        writer.WriteField(name, (Sooid)v);
      } else {
        writer.WriteField(name, v == null ? null : v.ToString());
      }
    }
    public void Validate(string prefix) {
    }
    public void Clear() {
      _fields.Clear();
    }
  }
}
