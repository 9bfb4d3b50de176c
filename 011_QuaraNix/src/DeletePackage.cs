/*
 * Deletes two directory trees named in an XML request, retrying a few times on failure, and
 * reports the outcome in an XML reply.
 */
using System;
using System.Xml;
using System.IO;
using Melsatia.Utilities;
using System.Threading;

namespace QuaraNix
{
    public class DeletePackage
    {
        private string _s;

        public DeletePackage(string s)
        {
            _s = s;
        }

        /// <summary>
        /// The root element needs at least three children: the second supplies the first path and
        /// the third supplies the second. Bad XML or missing children throw, which sets success to
        /// false and skips deletion.
        /// </summary>
        public string ProcessRequest(string requestStr)
        {
            bool success = true;
            string melsatia_path = null;
            string bkdata_path = null;
            try
            {
                XmlDocument xdoc = new XmlDocument();
                // A null XmlResolver stops the parser from fetching external entities or DTDs.
                xdoc.XmlResolver = null;
                xdoc.LoadXml(requestStr);
                XmlElement rootNode = xdoc.DocumentElement;
                XmlNode node1 = (XmlNode)rootNode.ChildNodes.Item(1);
                XmlNode node2 = (XmlNode)rootNode.ChildNodes.Item(2);
                melsatia_path = node1.InnerText;
                bkdata_path = node2.InnerText;
            }
            catch
            {
                success = false;

            }

            if (success)
            {
                // Makes up to three attempts, with delay at 1000, 3000 and 5000. Each attempt
                // tries both paths, so one failure does not stop the other deletion.
                for (int delay = 1000; delay < 6000; delay += 2000)
                {
                    // Reset on every attempt so only the latest attempt decides the result; a
                    // directory that is already gone counts as deleted.
                    success = true;

                    try
                    {
                        if (Directory.Exists(melsatia_path))
                        {
                            Directory.Delete(melsatia_path, true);
                        }
                    }
                    catch
                    {
                        success = false;
                    }

                    try
                    {
                        if (Directory.Exists(bkdata_path))
                        {
                            Directory.Delete(bkdata_path, true);
                        }
                    }
                    catch
                    {
                        success = false;
                    }

                    if (success)
                    {
                        break;
                    }
                    else
                    {
                        // Sleeps only after the first two failures, for 1000 ms and then 3000 ms;
                        // a third failure ends the loop without waiting.
                        if (delay < (3+1)*1000)
                        {
                            Thread.Sleep(delay);
                        }
                    }
                }
            }

            string response = "<?xml version=\"1.0\" standalone=\"yes\"?><RequestResponse><Type>DeletePackage</Type><Sucess>" + success.ToString().ToLower() + "</Sucess></RequestResponse>";
            return response;
        }
    }
}
