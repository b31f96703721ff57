// Stand-in for the platform's data access layer. The database is an XML file at the setting
// EntityStorePath: root element EntityStore, one child per entity as XmlSerializer writes it,
// named after its type. A missing file is an empty store. It is read afresh on each query and
// written on each save, so the input can be written by hand and the result read.
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Fenlalio.CommonLibrary.Collections;
using Fenlalio.CommonLibrary.Entities;

namespace Fenlalio.CommonLibrary.DataAccessLayer
{
    public class EntityIdListDataRecord
    {
        public EntityIdListDataRecord(IEnumerable<long> ids)
        {
            Ids = ids.ToList();
        }

        public List<long> Ids { get; private set; }
    }

    public static class EntityStore
    {
        private static string StorePath
        {
            get { return ConfigurationManager.AppSettings["EntityStorePath"]; }
        }

        /// <summary>Every entity of one type, ordered by Id.</summary>
        public static EntityList<T> GetAll<T>() where T : BaseEntity
        {
            var serializer = new XmlSerializer(typeof(T));
            return new EntityList<T>(Read().Root.Elements(typeof(T).Name)
                .Select(element => (T)serializer.Deserialize(element.CreateReader()))
                .OrderBy(x => x.Id));
        }

        /// <summary>Rows startIdx..endIdx (numbered from 1, inclusive) of rows ordered by Id.</summary>
        public static EntityList<T> Page<T>(IEnumerable<T> rows, long startIdx, long endIdx)
        {
            var all = rows.ToList();
            var page = new EntityList<T>(all.Where((row, index) => index + 1 >= startIdx && index + 1 <= endIdx));
            page.HasMoreEntities = all.Count > endIdx;
            return page;
        }

        /// <summary>Replaces or adds the entity's element; Id 0 gets the highest Id of its type + 1.</summary>
        public static void Save(BaseEntity entity)
        {
            var store = Read();
            var sameType = store.Root.Elements(entity.GetType().Name).ToList();
            if (entity.Id == 0)
            {
                entity.Id = sameType.Select(element => (long)element.Element("Id")).DefaultIfEmpty().Max() + 1;
            }

            var written = new XDocument();
            using (var writer = written.CreateWriter())
            {
                new XmlSerializer(entity.GetType()).Serialize(writer, entity);
            }
            var old = sameType.FirstOrDefault(element => (long)element.Element("Id") == entity.Id);
            if (old == null)
            {
                store.Root.Add(written.Root);
            }
            else
            {
                old.ReplaceWith(written.Root);
            }

            // Database text may hold characters XML 1.0 forbids (such as \0): they are kept as
            // character references.
            using (var writer = XmlWriter.Create(StorePath, new XmlWriterSettings { Indent = true, CheckCharacters = false }))
            {
                store.Save(writer);
            }
        }

        private static XDocument Read()
        {
            if (!File.Exists(StorePath))
            {
                return new XDocument(new XElement("EntityStore"));
            }
            using (var reader = XmlReader.Create(StorePath, new XmlReaderSettings { CheckCharacters = false, IgnoreWhitespace = true }))
            {
                return XDocument.Load(reader);
            }
        }
    }
}
