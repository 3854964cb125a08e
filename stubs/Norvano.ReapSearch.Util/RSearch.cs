// Small working replacement for the tag search library (not the library itself): smart tags live in memory for the
// process's lifetime. A tag is a value put on a record (entity + key pairs) from a screen, public ('pb') or
// private to its user ('pr'). Every answer is JSON or XML, as format asks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace Norvano.ReapSearch.Util
{
    public class RSearch
    {
        private class Tag
        {
            public int Id;
            public string Entity, Value, Scope, User, Tenant, Component, Activity, ILBO;
            public SortedDictionary<string, string> Keys;
        }

        private static readonly List<Tag> Tags = new List<Tag>();
        private static int _lastId;

        public string format { get; set; }
        public string ComponentCode { get; set; }
        public string ActivityCode { get; set; }
        public string ILBOCode { get; set; }
        public string user { get; set; }
        public int ouinstance { get; set; }
        public string role { get; set; }
        public string TenantCode { get; set; }
        public bool RSearchStatus { get; private set; }

        private List<Tag> Visible(string entity)
        {
            lock (Tags)
                return Tags.Where(t => t.Tenant == (TenantCode ?? string.Empty) && (t.Scope == "pb" || t.User == user)
                                       && (entity == null || t.Entity == entity)).ToList();
        }

        private string Answer(object json, XElement xml)
        {
            return string.Equals(format, "xml", StringComparison.OrdinalIgnoreCase) ? xml.ToString(SaveOptions.DisableFormatting) : JsonConvert.SerializeObject(json);
        }

        /// <summary>The entities and key names tagged on the current screen.</summary>
        public string GetSmartTagKeys()
        {
            var entities = Visible(null).Where(t => t.Component == ComponentCode && t.Activity == ActivityCode && t.ILBO == ILBOCode)
                .GroupBy(t => t.Entity).Select(g => new { entity = g.Key, keys = g.SelectMany(t => t.Keys.Keys).Distinct().ToList() }).ToList();
            return Answer(entities, new XElement("tagkeys", entities.Select(e => new XElement("entity", new XAttribute("n", e.entity), e.keys.Select(k => new XElement("k", new XAttribute("n", k)))))));
        }

        /// <summary>The tags of the record (entity + keys) that the user may see.</summary>
        public string GetSmartTag(string entity, SortedDictionary<string, string> keys)
        {
            var tags = Visible(entity).Where(t => t.Keys.SequenceEqual(keys)).Select(t => new { id = t.Id, value = t.Value, scope = t.Scope, user = t.User }).ToList();
            return Answer(tags, new XElement("tags", tags.Select(t => new XElement("tag", new XAttribute("id", t.id), new XAttribute("value", t.value), new XAttribute("scope", t.scope), new XAttribute("user", t.user)))));
        }

        public string PutSmartTag(string entity, SortedDictionary<string, string> keys, string value, string scope)
        {
            RSearchStatus = !string.IsNullOrEmpty(entity) && keys.Count > 0 && !string.IsNullOrWhiteSpace(value);
            if (!RSearchStatus)
                return Answer(new { error = "A tag needs an entity, keys and a value" }, new XElement("error", "A tag needs an entity, keys and a value"));
            var tag = new Tag { Entity = entity, Keys = new SortedDictionary<string, string>(keys), Value = value.Trim(), Scope = scope, User = user, Tenant = TenantCode ?? string.Empty,
                                Component = ComponentCode, Activity = ActivityCode, ILBO = ILBOCode };
            lock (Tags)
            {
                tag.Id = ++_lastId;
                Tags.Add(tag);
            }
            return Answer(new { id = tag.Id }, new XElement("tag", new XAttribute("id", tag.Id)));
        }

        public string RemoveSmartTag(string entity, string tagId)
        {
            Tag tag = Visible(entity).FirstOrDefault(t => t.Id.ToString() == tagId);
            lock (Tags)
                RSearchStatus = tag != null && Tags.Remove(tag);
            return RSearchStatus ? Answer(new { id = tag.Id }, new XElement("removed", new XAttribute("id", tag.Id)))
                                 : Answer(new { error = "No tag " + tagId }, new XElement("error", "No tag " + tagId));
        }

        /// <summary>The distinct values tagged in a category (entity).</summary>
        public string GetSmartTagList(string category)
        {
            var values = Visible((category ?? string.Empty).ToLower()).Select(t => t.Value).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v).ToList();
            return Answer(values, new XElement("values", values.Select(v => new XElement("v", v))));
        }

        /// <summary>The records (key sets) of an entity tagged with a value.</summary>
        public string GetSmartTagDocs(string entity, string value)
        {
            var docs = Visible(entity).Where(t => string.Equals(t.Value, (value ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)).Select(t => t.Keys).ToList();
            return Answer(docs, new XElement("docs", docs.Select(d => new XElement("doc", d.Select(k => new XElement("k", new XAttribute("n", k.Key), new XAttribute("v", k.Value)))))));
        }
    }
}
