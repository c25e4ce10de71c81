namespace Messaging {
  // Receives a message's fields in order. Strings and objects may be null. An enum comes as its name; a repeated field
  // comes between BeginArray and EndArray, one WriteField/WriteObject per element, under the field's name.
  public interface IMessageWriter {
    void WriteField(string name, string value);
    void WriteField(string name, bool value);
    void WriteField(string name, int value);
    void WriteField(string name, long value);
    void WriteField(string name, double value);
    void WriteField(string name, System.Guid value);
    void WriteField(string name, System.Sooid value);
    void WriteObject(string name, IMessage value);
    /// <summary>
    /// EndArray gets the same name as its BeginArray. Pairs nest when array elements are objects
    /// that hold arrays.
    /// </summary>
    void BeginArray(string name);
    void EndArray(string name);
  }
}
