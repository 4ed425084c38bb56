/*
 * Static helpers that save and load whole objects as XML with XmlSerializer, and join integer
 * lists into a delimited string. The XML methods report any failure by writing a warning and
 * returning false rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace AnalyticalVolumes
{
    public class Utils
    {
        #region XML utility functions

        public static bool ToXmlFile(object o, string filePath)
        {
            // A null path returns false at once; a null object makes GetType throw inside the try,
            // which also ends in false.
            if (null == filePath)
                return false;
            try
            {
                XmlSerializer xser = new XmlSerializer(o.GetType());
                using TextWriter tw = new StreamWriter(filePath);
                xser.Serialize(tw, o);
                tw.Close();
                return true;
            }
            catch (Exception e)
            {
                DebugMessage.Warn(e.Message, "Casey Moor", "12/15/2011");
                return false;
            }
        }

        /// <summary>
        /// The output is set to null before any work, so it is null whenever false is returned,
        /// including for a null path, which makes the StreamReader throw.
        /// </summary>
        public static bool FromXmlFile<T>(out T o, string filePath)
            where T:class
        {
           o = default(T);

            try
            {
                XmlSerializer xser = new XmlSerializer(typeof(T));
                using TextReader tr = new StreamReader(filePath);
                o = xser.Deserialize(tr) as T;
                tr.Close();
                return true;
            }
            catch (Exception e)
            {
                DebugMessage.Warn(e.Message, "Casey Moor", "12/15/2011");
                return false;
            }
        }

        #endregion

        #region Static helper functions

        /// <summary>
        /// Serialize a list of ids to a string as whole and separated by a char
        /// eg.1,2,3
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="sep"></param>
        /// <returns></returns>
        public static string MakeString(List<int> ids, char sep)
        {
            // Joins the ids with the separator, for example [1, 2, 3] with ',' gives "1,2,3"; a
            // null or empty list gives an empty string.
            string str = string.Empty;
            if (null == ids || ids.Count == 0)
                return str;
            str += ids[0];
            for (int i = 1; i < ids.Count; i++)
            {
                str += sep;
                str += ids[i];
            }

            return str;            
        }



        #endregion
    }
}
