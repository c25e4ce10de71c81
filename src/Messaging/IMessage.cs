namespace Messaging {
  // A generated message: filled field by field by name, written field by field to an IMessageWriter.
  public interface IMessage {
    string MessageTypeName { get; }
    void SetField(string name, object value);
    /// <summary>
    /// Creates a nested message under the name, attaches it and returns it for filling.
    /// </summary>
    IMessage MakeObjectField(string name);
    void Serialize(IMessageWriter writer);
    void Validate(string prefix);
    void Clear();
  }
}
