/*
 * Rebuilds an object graph from XML in the shape GenericSerializer writes. The element name and
 * its Namespace attribute name a type in the given assembly, which is created through its
 * parameterless constructor. Public instance fields of bool, long, float and string type are read
 * from attributes of the same name. ArrayList fields come from a field-named child whose children
 * are each deserialized in turn, and any other field from the first element inside a field-named
 * child. Fields with no matching attribute or element keep the values the constructor gave them.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Lordenex.Toolkit.Serializer
{
    public class GenericDeserializer
    {
        public static Object Deserialize(XElement eltElement, Assembly refDTOAssembly)
        {
            string strTypeName = eltElement.Name.LocalName;

            // A missing Namespace attribute throws NullReferenceException here, and a type not
            // found in the assembly yields null, which makes CreateInstance throw.
            string strNamespace = eltElement.Attribute("Namespace").Value;

            // Example: an element Point with Namespace My.Dto resolves the type My.Dto.Point.
            Type refElementType = refDTOAssembly.GetType(strNamespace + "." + strTypeName);

            object refInstance = Activator.CreateInstance(refElementType);

            // Public instance fields, inherited ones included, are read; properties and non-public
            // fields are never set.
            FieldInfo[] arrFields = refElementType.GetFields(BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.Public);

            foreach (FieldInfo refFieldInfo in arrFields)
            {
                string strFieldName = refFieldInfo.Name;

                if (refFieldInfo.FieldType == typeof(bool))
                {
                    XAttribute eltAttBool = eltElement.Attribute(strFieldName);
                    if (eltAttBool != null)
                    {
                        // Boolean.Parse accepts True or False in any letter case, and other text
                        // throws FormatException.
                        refFieldInfo.SetValue(refInstance, Boolean.Parse(eltAttBool.Value));
                    }
                }
                else if (refFieldInfo.FieldType == typeof(long))
                {
                    XAttribute eltAttLong = eltElement.Attribute(strFieldName);
                    if (eltAttLong != null)
                    {
                        refFieldInfo.SetValue(refInstance, Int64.Parse(eltAttLong.Value, CultureInfo.InvariantCulture));
                    }
                }
                else if (refFieldInfo.FieldType == typeof(float))
                {
                    XAttribute eltAttFloat = eltElement.Attribute(strFieldName);
                    if (eltAttFloat != null)
                    {
                        // Invariant culture matches the serializer's output, so the text 1.5
                        // parses the same whatever the machine's culture.
                        refFieldInfo.SetValue(refInstance, Single.Parse(eltAttFloat.Value, CultureInfo.InvariantCulture));
                    }
                }
                else if (refFieldInfo.FieldType == typeof(string))
                {
                    XAttribute eltAttString = eltElement.Attribute(strFieldName);
                    if (eltAttString != null)
                    {
                        refFieldInfo.SetValue(refInstance, eltAttString.Value);
                    }
                }
                else if (refFieldInfo.FieldType == typeof(ArrayList))
                {
                    // An absent list element leaves the field as constructed, while an empty one
                    // yields an empty ArrayList.
                    XElement eltElementArray = eltElement.Element(strFieldName);

                    if (eltElementArray != null)
                    {
                        ArrayList refArrayList = new ArrayList();

                        // Each child carries its own name and Namespace, so items of different
                        // types in one list are each resolved separately.
                        foreach (XElement eltElementObject in eltElementArray.Elements())
                        {
                            refArrayList.Add(GenericDeserializer.Deserialize(eltElementObject, refDTOAssembly));
                        }

                        refFieldInfo.SetValue(refInstance, refArrayList);
                    }
                }
                else
                {
                    // Any other field type is read as a nested object inside a field-named
                    // wrapper; only the wrapper's first child is used, and an empty wrapper leaves
                    // the field unchanged.
                    XElement eltElementObject = eltElement.Element(strFieldName);

                    if (eltElementObject != null)
                    {
                        XElement eltFirstElement = eltElementObject.Elements().FirstOrDefault();

                        if (eltFirstElement != null)
                        {
                            object refObjInstance = GenericDeserializer.Deserialize(eltFirstElement, refDTOAssembly);

                            refFieldInfo.SetValue(refInstance, refObjInstance);
                        }
                    }

                }
            }

            return refInstance;
        }
    }
}
