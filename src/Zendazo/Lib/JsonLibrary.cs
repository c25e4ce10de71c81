/*
 * Converts data between JSON and script values, in both directions and recursively. Reading runs
 * JSON text through JSON.JsonDecode into nested JList and JDictionary objects, which are then
 * rebuilt as ZendazoList and ZendazoMap values wrapped by the context's Binding. Writing runs the
 * same walk the other way, unwrapping each Value and building JList and JDictionary objects for
 * JSON.JsonEncode.
 */
using Base;
using Zendazo.Runtime;
using System;
using System.Collections.Generic;

namespace Zendazo.Lib
{
	public class JsonLibrary
	{
		/// <summary>
		/// Its Binding wraps every converted result, leaf or container, as a dynamic value.
		/// </summary>
		private ZendazoContext _cx;

		public JsonLibrary(ZendazoContext cx)
		{
			_cx = cx;
		}

		public object constmethod_string_to_zendazo(string s)
		{
			return constmethod_obj_to_zendazo(JSON.JsonDecode(s));
		}

		public Zendazo.Runtime.Value constmethod_obj_to_zendazo(object o)
		{
			// Null, primitives and strings are leaves and are wrapped as they are; any type other
			// than these, JList or JDictionary gets an ArgumentException.
			if (o == null || o.GetType().IsPrimitive || o is string)
			{
				return _cx.Binding.MakeDynamic(o);
			}
			JList list = o as JList;
			if (list != null)
			{
				ZendazoList zendazoList = new ZendazoList();
				foreach (object item in list)
				{
					zendazoList.method_push(constmethod_obj_to_zendazo(item));
				}
				return _cx.Binding.MakeDynamic(zendazoList);
			}
			JDictionary dict = o as JDictionary;
			if (dict != null)
			{
				ZendazoMap zendazoMap = new ZendazoMap();
				foreach (KeyValuePair<object, object> item2 in dict)
				{
					// Keys go through the same conversion as values, so every map key is itself a
					// wrapped value.
					zendazoMap.subscript_set(constmethod_obj_to_zendazo(item2.Key), constmethod_obj_to_zendazo(item2.Value));
				}
				return _cx.Binding.MakeDynamic(zendazoMap);
			}
			throw new ArgumentException("invalid json object");
		}

		public object constmethod_zendazo_to_obj(object o)
		{
			if (o is Value)
			{
				// Unwrap first, so that the checks below test the underlying type and not the
				// Value wrapper.
				o = ((Value)o).GetDynamicValue();
			}
			if (o == null || o.GetType().IsPrimitive || o is string)
			{
				return o;
			}
			ZendazoList list = o as ZendazoList;
			if (list != null)
			{
				JList jList = new JList();
				foreach (object item in list)
				{
					jList.Add(constmethod_zendazo_to_obj(item));
				}
				return jList;
			}
			ZendazoMap zendazoMap = o as ZendazoMap;
			if (zendazoMap != null)
			{
				JDictionary jDictionary = new JDictionary();
				foreach (ZendazoKeyValuePair item2 in zendazoMap)
				{
					// A map holding "a" mapped to a list with 1 becomes a dictionary whose key "a"
					// holds a JList containing 1.
					jDictionary[constmethod_zendazo_to_obj(item2.property_key)] = constmethod_zendazo_to_obj(item2.property_val);
				}
				return jDictionary;
			}
			throw new ArgumentException("invalid zendazo object o=" + ((o != null) ? o.ToString() : null) + " t=" + o.GetType());
		}

		public string constmethod_zendazo_to_string(object o)
		{
			return JSON.JsonEncode(constmethod_zendazo_to_obj(o));
		}
	}
}
