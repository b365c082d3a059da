// Stand-in for the game's Scribe save system, writing only: not the real game. An exposable
// object writes its fields as the nested XML nodes of a save file.
using System.Collections.Generic;
using System.IO;
using System.Xml;
using RimWorld;

namespace Verse
{
    public interface IExposable
    {
        void ExposeData();
    }

    public enum LoadSaveMode { Inactive, Saving }

    public class ScribeSaver
    {
        internal XmlWriter writer;

        /// <summary>The object's fields as save XML, without an enclosing node.</summary>
        public string DebugOutputFor(IExposable saveable)
        {
            var sw = new StringWriter();
            var settings = new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment, OmitXmlDeclaration = true };
            using (writer = XmlWriter.Create(sw, settings))
            {
                Scribe.mode = LoadSaveMode.Saving;
                saveable.ExposeData();
                Scribe.mode = LoadSaveMode.Inactive;
            }
            writer = null;
            return sw.ToString();
        }
    }

    public static class Scribe
    {
        public static readonly ScribeSaver saver = new ScribeSaver();
        public static LoadSaveMode mode;
        internal static bool Saving => mode == LoadSaveMode.Saving && saver.writer != null;
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            // Any non-null value is written: defaultValue and forceSave are ignored here, while
            // the game skips a value equal to its default unless forceSave is set.
            if (Scribe.Saving && value != null) Scribe.saver.writer.WriteElementString(label, value.ToString());
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            if (Scribe.Saving && value != null) Scribe.saver.writer.WriteElementString(label, value.defName);
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs) where T : IExposable
        {
            if (!Scribe.Saving || target == null) return;
            Scribe.saver.writer.WriteStartElement(label);
            if (target.GetType() != typeof(T)) Scribe.saver.writer.WriteAttributeString("Class", target.GetType().Name);
            target.ExposeData();
            Scribe.saver.writer.WriteEndElement();
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined, params object[] ctorArgs)
        {
            if (!Scribe.Saving || list == null) return;
            var w = Scribe.saver.writer;
            w.WriteStartElement(label);
            foreach (var item in list)
            {
                if (item is IExposable e)
                {
                    w.WriteStartElement("li");
                    e.ExposeData();
                    w.WriteEndElement();
                }
                else w.WriteElementString("li", item is Def d ? d.defName : item?.ToString());
            }
            w.WriteEndElement();
        }
    }
}
