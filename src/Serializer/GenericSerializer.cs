/*
 * Turns an object into an XElement named after its runtime type, with the type's namespace in a
 * Namespace attribute so GenericDeserializer can find the type again. Public instance fields of
 * bool, long, float and string type become attributes written in the invariant culture. ArrayList
 * fields become a field-named element holding one serialized element per non-null item, and any
 * other field becomes a field-named element wrapping the serialized value. Null fields are left
 * out.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;

namespace Lordenex.Toolkit.Serializer
{
    public class GenericSerializer
    {
        public static XElement Serialize(Object objInstance)
        {
            // objInstance must not be null; its runtime type is used, so a derived instance is
            // written under its own type name.
            Type objType = objInstance.GetType();
            string strType = objType.Name;
            // Namespace is null for a type in the global namespace, and XAttribute throws
            // ArgumentNullException for a null value.
            string strNamespace = objType.Namespace;

            XElement eltElement = new XElement(strType);

            eltElement.Add(new XAttribute("Namespace", strNamespace));

            FieldInfo[] arrFields = objType.GetFields(BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.Public);

            foreach (FieldInfo refFieldInfo in arrFields)
            {
                string strField = refFieldInfo.Name;

                object objValue = refFieldInfo.GetValue(objInstance);

                // A null field produces neither attribute nor element, which the deserializer
                // reads as keeping the constructed value.
                if (objValue == null)
                    continue;

                if (refFieldInfo.FieldType == typeof(Boolean))
                {
                    eltElement.Add(new XAttribute(strField, ((Boolean)objValue).ToString(CultureInfo.InvariantCulture)));

                    continue;
                }

                if (refFieldInfo.FieldType == typeof(long))
                {
                    eltElement.Add(new XAttribute(strField, ((long)objValue).ToString(CultureInfo.InvariantCulture)));

                    continue;
                }

                if (refFieldInfo.FieldType == typeof(float))
                {
                    // Example: 2.5f is written as 2.5 even where the current culture would use a
                    // comma.
                    eltElement.Add(new XAttribute(strField, ((float)objValue).ToString(CultureInfo.InvariantCulture)));

                    continue;
                }

                if (refFieldInfo.FieldType == typeof(string))
                {
                    eltElement.Add(new XAttribute(strField, objValue));

                    continue;
                }

                if (refFieldInfo.FieldType == typeof(ArrayList))
                {
                    XElement eltArray = new XElement(strField);

                    ArrayList refArrayList = (ArrayList)objValue;

                    foreach (Object refObj in refArrayList)
                    {
                        // A null entry is left out, as a null field is.
                        if (refObj == null)
                            continue;

                        eltArray.Add(GenericSerializer.Serialize(refObj));
                    }

                    eltElement.Add(eltArray);
                    continue;
                }

                // Sub object 
                XElement eltSubElement = new XElement(strField);
                // The wrapper carries the field name and the child carries the value's own type,
                // since that may differ from the field's declared type.
                eltSubElement.Add(GenericSerializer.Serialize(objValue));
                eltElement.Add(eltSubElement);
            }

            return eltElement;
        }
    }
}
