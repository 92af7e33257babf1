// Stand-in for the frame application's task model, which this repository does not hold: a task
// of prims and their picks, written to and read from the task file's Task element.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using ZENNENEX.Vispec.Component;

namespace ZENNENEX.Vispec.Core
{
    public class VMTask
    {
        public List<VMPrim> Prims { get; } = new List<VMPrim>();
        public List<VMPrim> PrimsList { get { return Prims; } }
        public Dictionary<string, object> AdditionalInfos { get; } = new Dictionary<string, object>();

        /// <summary>
        /// Writes &lt;Task&gt;&lt;Prim Name&gt;&lt;Pick ID Type/&gt;&lt;/Prim&gt;&lt;/Task&gt;, Type being the pick's full type name.
        /// </summary>
        public void Write(XmlWriter writer)
        {
            writer.WriteStartElement("Task");
            foreach (VMPrim prim in Prims)
            {
                writer.WriteStartElement("Prim");
                writer.WriteAttributeString("Name", prim.Name);
                foreach (VMPick pick in prim.Picks)
                {
                    writer.WriteStartElement("Pick");
                    writer.WriteAttributeString("ID", pick.ID);
                    writer.WriteAttributeString("Type", pick.GetType().FullName);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        public static VMTask Read(XmlNode taskNode)
        {
            VMTask task = new VMTask();
            foreach (XmlElement primNode in taskNode.SelectNodes("Prim"))
            {
                VMPrim prim = new VMPrim { Name = primNode.GetAttribute("Name") };
                foreach (XmlElement pickNode in primNode.SelectNodes("Pick"))
                {
                    VMPick pick = (VMPick)Activator.CreateInstance(typeof(VMPick).Assembly.GetType(pickNode.GetAttribute("Type"), true));
                    pick.ID = pickNode.GetAttribute("ID");
                    prim.Picks.Add(pick);
                }
                task.Prims.Add(prim);
            }
            return task;
        }
    }

    public class VMPickExtract : VMPick
    {
    }

    public class VMPickAxisImageMatchBase : VMPick
    {
    }
}

namespace ZENNENEX.Vispec.Component
{
    public class VMPrim
    {
        public string Name { get; set; }
        public List<VMPick> Picks { get; } = new List<VMPick>();
        public Bitmap Image { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    public class VMPick
    {
        public string ID { get; set; }
    }
}
