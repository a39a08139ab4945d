/*
 * Reads and edits values in XML files on disk, addressing nodes by XPath through SelectSingleNode.
 * Each call loads the file again and saves it right after a change, so no document is kept between
 * calls. The read methods show errors in a message box and return an empty string, while the
 * update methods let exceptions reach the caller.
 */
using System;
using System.Windows;
using System.Xml;

namespace MIDATIX
{
     class XmlHelper
    {
       
        //根据节点名，获取属性名值对
        public static string GetAttributeValue(string path, string node, string attribute)
        {
            string result = string.Empty;
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the file are not
                // fetched while loading.
                doc.XmlResolver = null;
                doc.Load(path);
                XmlNode xn = doc.SelectSingleNode(node);
                if (xn != null)
                {
                    if (xn.Attributes != null)
                    {
                        // An empty attribute name means the node's trimmed text is returned
                        // instead of an attribute.
                        if (attribute.Equals(""))
                        {
                            result = xn.InnerText.Trim();
                        }
                        else
                        {
                            // A missing attribute returns null from the indexer, so reading Value
                            // throws and the catch shows the error and returns an empty string.
                            result = xn.Attributes[attribute].Value;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            } 
            return result;
        }

        //根据节点名，获取字段值
        public static string GetValue(string path, string node)
        {
            string result = string.Empty;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(path);
                XmlNode xn = doc.SelectSingleNode(node);
                if (xn != null)
                {
                    result = xn.InnerText.Trim();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            } 
            return result;
        }
       //根据节点名，保存xml数据
        public static void Update(string path, string node, string value)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(path);
            XmlNode xn = doc.SelectSingleNode(node);
            // A node that is not found leaves the file unchanged and unsaved.
            if (xn == null)
                return;
            xn.InnerText = value;
            doc.Save(path);

        }

        //根据节点名，保存xml数据，修该属性名值对
        public static void Update(string path, string node, string key, string value, string info)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(path);
                XmlNode xn = doc.SelectSingleNode(node);
                // Only direct child elements are searched; each one whose "key" attribute matches
                // has "value" and "info" replaced, and the file is saved after every match.
                if (xn != null)
                {
                    XmlNodeList list = xn.ChildNodes;
                    foreach (XmlNode node1 in list)
                    {
                        XmlElement element = node1 as XmlElement;
                        if (element != null && element.GetAttribute("key") == key)
                        {
                            element.SetAttribute("key", key);
                            element.SetAttribute("value", value);
                            element.SetAttribute("info", info);
                            doc.Save(path);
                        }
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Gives the loaded document to callers that need more than a single node lookup.
        /// </summary>
        public static XmlDocument Loadpath(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(path);
            return doc;
        }
    }
}
