using System;

namespace Messaging {
  public static class EnumHelper {
    // An enum field arrives as its member name. A name this build does not know is kept in the message's dynamic
    // fields (so it is written back as it came) and the field reads Messaging_Unknown.
    public static object SetFieldParse(string name, Type enumType, object value, ref DynamicMessage dynamicmessage) {
      var s = value as string;
      if (s != null && s != "Messaging_Unknown" && Enum.IsDefined(enumType, s)) {
        return Enum.Parse(enumType, s);
      }
      if (dynamicmessage == null) {
        dynamicmessage = new DynamicMessage();
      }
      dynamicmessage.SetField(name, value);
      return Enum.Parse(enumType, "Messaging_Unknown");
    }
  }
}
