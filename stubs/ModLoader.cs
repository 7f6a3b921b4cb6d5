// Stand-in for the host's mod loading: reads a mod's About/About.xml, the host's own Core.xml and the
// mod's Defs/**/*.xml into DefDatabase<T> (fields and def references filled by name), fills the [DefOf]
// classes, then runs the static constructor of every [StaticConstructorOnStartup] class of the mod.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;

namespace Verse
{
    public static class ModLoader
    {
        private static readonly List<Action> crossReferences = new List<Action>();
        private static Type[] knownTypes;

        public static string ContentRoot { get; private set; }
        public static string ModName { get; private set; }

        public static void LoadMod(string root, Assembly modAssembly)
        {
            ContentRoot = root;
            ModName = XDocument.Load(Path.Combine(root, "About", "About.xml")).Root.Element("name").Value;
            knownTypes = typeof(Def).Assembly.GetTypes().Concat(modAssembly.GetTypes()).ToArray();

            using (Stream core = typeof(Def).Assembly.GetManifestResourceStream("Core.xml"))
            {
                LoadDefs(XDocument.Load(core));
            }

            foreach (string file in Directory.GetFiles(Path.Combine(root, "Defs"), "*.xml", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                LoadDefs(XDocument.Load(file));
            }

            crossReferences.ForEach(resolve => resolve());
            crossReferences.Clear();

            foreach (Type defOf in knownTypes.Where(t => t.IsDefined(typeof(DefOf), false)))
            {
                foreach (FieldInfo field in defOf.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    field.SetValue(null, FindDef(field.FieldType, field.Name));
                }
            }

            foreach (Type type in modAssembly.GetTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
            {
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            }
        }

        private static void LoadDefs(XDocument document)
        {
            foreach (XElement element in document.Root.Elements())
            {
                Type databaseType = FindType(element.Name.LocalName);
                // Only the Class attribute is read here. The Name, ParentName and Abstract
                // attributes that RimWorld uses for def inheritance are ignored, so an abstract
                // parent is added as a def of its own.
                object def = Fill(Activator.CreateInstance(FindType(element.Attribute("Class")?.Value) ?? databaseType), element);
                typeof(DefDatabase<>).MakeGenericType(databaseType).GetMethod("Add").Invoke(null, new[] { def });
            }
        }

        private static object Fill(object target, XElement element)
        {
            foreach (XElement child in element.Elements())
            {
                // An unknown field throws here, whereas RimWorld logs an XML error and keeps
                // loading.
                FieldInfo field = FindField(target.GetType(), child.Name.LocalName)
                    ?? throw new InvalidDataException(target.GetType().Name + " has no field " + child.Name.LocalName);

                if (typeof(Def).IsAssignableFrom(field.FieldType))
                {
                    // If a referenced name is still missing once every file is read, it throws
                    // here, whereas RimWorld logs a cross-reference error and goes on.
                    crossReferences.Add(() => field.SetValue(target, FindDef(field.FieldType, child.Value)));
                }
                else
                {
                    field.SetValue(target, Parse(field.FieldType, child));
                }
            }

            return target;
        }

        private static object Parse(Type type, XElement element)
        {
            if (type == typeof(string)) return element.Value;
            if (type == typeof(Type)) return FindType(element.Value) ?? throw new InvalidDataException("No type " + element.Value);
            if (type.IsEnum) return Enum.Parse(type, element.Value);
            if (type.IsPrimitive) return Convert.ChangeType(element.Value, type, CultureInfo.InvariantCulture);

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(type);
                foreach (XElement item in element.Elements("li")) list.Add(Parse(type.GetGenericArguments()[0], item));
                return list;
            }

            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                IDictionary dictionary = (IDictionary)Activator.CreateInstance(type);
                foreach (XElement item in element.Elements()) dictionary[item.Name.LocalName] = Parse(type.GetGenericArguments()[1], item);
                return dictionary;
            }

            return Fill(Activator.CreateInstance(FindType(element.Attribute("Class")?.Value) ?? type), element);
        }

        private static FieldInfo FindField(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (field != null) return field;
            }

            return null;
        }

        private static Type FindType(string name) =>
            name == null ? null : knownTypes.FirstOrDefault(t => t.FullName == name || t.Name == name);

        private static object FindDef(Type defType, string defName) =>
            typeof(DefDatabase<>).MakeGenericType(defType).GetMethod("GetNamedSilentFail").Invoke(null, new object[] { defName })
            ?? throw new InvalidDataException("No " + defType.Name + " named " + defName);
    }
}
