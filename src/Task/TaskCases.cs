/*
 * Holds an XML-serializable list of test cases under the root element AllTests, and produces deep
 * copies by a round trip through XML. Clone writes the serialized string into a memory stream,
 * rewinds it and deserializes a new TaskCases from it, so the copy shares no test case objects
 * with the original.
 */
using FirmUpdate.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace FirmUpdate.Task
{
    [XmlRoot("AllTests")]
    public class TaskCases : ICloneable
    {
        log4net.ILog log = log4net.LogManager.GetLogger("TaskHelper");

        public TaskCases()
        {
            this.Tests = new System.Collections.Generic.List<TestCases.TestCase>();
        }

        [XmlArray("TestCases")]
        public List<TestCases.TestCase> Tests { get; set; }

        /// <summary>
        /// Returns null rather than throwing when the round trip fails, and logs the error.
        /// Properties marked XmlIgnore, such as FwupControl on each test case, come back unset in
        /// the copy.
        /// </summary>
        public object Clone()
        {
            string xmlString = XmlSerializeUtil.Serializer(typeof(TaskCases), this);
            TaskCases newTaskCases = null;
            MemoryStream stream = null;
            StreamWriter writer = null;

            try
            {
                stream = new MemoryStream();
                writer = new StreamWriter(stream);
                writer.Write(xmlString);
                writer.Flush();
                // Rewinding is needed because the deserializer reads from the current position,
                // which is at the end after writing.
                stream.Position = 0;

                object obj = XmlSerializeUtil.Deserialize(typeof(TaskCases), stream);
                if (obj != null)
                    newTaskCases = obj as TaskCases;
            }
            catch (Exception e)
            {
                log.Error(e.Message, e);
            }
            finally
            {
                if (writer != null)
                    writer.Close();
                if (stream != null)
                    stream.Close();
            }

            return newTaskCases;
        }
    }
}
