// Stands in for the NAppUpdate framework (NAppUpdate.Framework), which no package registry serves:
// its XML feed reader and the attributes that map a feed's task elements to task types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Xml;

using NAppUpdate.Framework.Common;
using NAppUpdate.Framework.Tasks;

namespace NAppUpdate.Framework.FeedReaders
{
    /// <summary>
    /// Reads a feed such as
    /// &lt;Feed BaseUrl="http://host/files/"&gt;&lt;Tasks&gt;&lt;fileUpdate localPath="Beet.exe" sha256-checksum="..."/&gt;&lt;/Tasks&gt;&lt;/Feed&gt;:
    /// each element under Tasks names a task type (by its name or UpdateTaskAlias), its attributes
    /// are the task's NauFields.
    /// </summary>
    public class NauXmlFeedReader
    {
        private readonly Dictionary<string, Type> taskTypes = new Dictionary<string, Type>();

        public NauXmlFeedReader()
        {
            LoadConditionsAndTasks(typeof(NauXmlFeedReader).Assembly);
        }

        /// <summary>
        /// Makes the assembly's task types known by name and alias, replacing types known by the
        /// same name before. Conditions are not read from feeds, so only tasks are loaded.
        /// </summary>
        public void LoadConditionsAndTasks(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes())
            {
                if (type.IsAbstract || !typeof(IUpdateTask).IsAssignableFrom(type))
                {
                    continue;
                }
                taskTypes[type.Name] = type;
                UpdateTaskAliasAttribute alias = type.GetCustomAttribute<UpdateTaskAliasAttribute>();
                if (alias != null)
                {
                    taskTypes[alias.Alias] = type;
                }
            }
        }

        /// <summary>
        /// Returns the feed's tasks and its BaseUrl (null if it has none).
        /// </summary>
        public IList<IUpdateTask> Read(string feed, out string baseUrl)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(feed);
            baseUrl = document.DocumentElement.Attributes["BaseUrl"]?.Value;

            List<IUpdateTask> tasks = new List<IUpdateTask>();
            XmlElement tasksElement = document.DocumentElement["Tasks"];
            if (tasksElement == null)
            {
                return tasks;
            }
            foreach (XmlElement element in tasksElement.SelectNodes("*"))
            {
                Type type;
                if (!taskTypes.TryGetValue(element.Name, out type))
                {
                    throw new UpdateProcessFailedException("Unknown update task: " + element.Name, null);
                }
                IUpdateTask task = (IUpdateTask)Activator.CreateInstance(type);
                foreach (PropertyInfo property in type.GetProperties())
                {
                    NauFieldAttribute field = property.GetCustomAttribute<NauFieldAttribute>();
                    XmlAttribute attribute = field == null ? null : element.Attributes[field.Alias];
                    if (attribute != null)
                    {
                        property.SetValue(task, Convert.ChangeType(attribute.Value, property.PropertyType, CultureInfo.InvariantCulture));
                    }
                    else if (field != null && field.IsRequired)
                    {
                        throw new UpdateProcessFailedException("Update task " + element.Name + " lacks " + field.Alias, null);
                    }
                }
                tasks.Add(task);
            }
            return tasks;
        }
    }
}

namespace NAppUpdate.Framework.Common
{
    /// <summary>
    /// Marks a task whose NauField properties are set from the feed.
    /// </summary>
    public interface INauFieldsHolder
    {
    }

    /// <summary>
    /// A task property set from the feed attribute named alias.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NauFieldAttribute : Attribute
    {
        public NauFieldAttribute(string alias, string description, bool isRequired)
        {
            Alias = alias;
            Description = description;
            IsRequired = isRequired;
        }

        public string Alias { get; private set; }
        public string Description { get; private set; }
        public bool IsRequired { get; private set; }
    }
}
