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
            Type objType = objInstance.GetType();
            string strType = objType.Name;
            string strNamespace = objType.Namespace;

            XElement eltElement = new XElement(strType);

            XAttribute attNamespace = new XAttribute("Namespace", strNamespace);
            eltElement.Add(attNamespace);

            FieldInfo[] arrFields = objType.GetFields(BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.Public);

            foreach (FieldInfo refFieldInfo in arrFields)
            {
                string strField = refFieldInfo.Name;

                object objValue = refFieldInfo.GetValue(objInstance);

                if (objValue == null)
                    continue;

                if (refFieldInfo.FieldType == typeof(Boolean))
                {
                    XAttribute attTemp = new XAttribute(strField, ((Boolean)objValue).ToString(CultureInfo.InvariantCulture));

                    eltElement.Add(attTemp);

                    continue;
                }

                if (refFieldInfo.FieldType == typeof(long))
                {
                    XAttribute attTemp = new XAttribute(strField, ((long)objValue).ToString(CultureInfo.InvariantCulture));

                    eltElement.Add(attTemp);

                    continue;
                }

                if (refFieldInfo.FieldType == typeof(float))
                {
                    XAttribute attTemp = new XAttribute(strField, ((float)objValue).ToString(CultureInfo.InvariantCulture));

                    eltElement.Add(attTemp);

                    continue;
                }

                if (refFieldInfo.FieldType == typeof(string))
                {
                    XAttribute attTemp = new XAttribute(strField, (string)objValue);

                    eltElement.Add(attTemp);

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
                eltSubElement.Add(GenericSerializer.Serialize(objValue));
                eltElement.Add(eltSubElement);
            }

            return eltElement;
        }
    }
}
