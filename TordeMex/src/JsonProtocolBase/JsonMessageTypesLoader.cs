/*
 * Builds two reflection registries once. The first maps each JsonMessageType subclass to its named
 * instances, which are taken from that subclass's own public static fields. The second maps each
 * kind instance to the concrete IJsonMessage class whose MsgType returns it. Both passes read the
 * same type list, gathered from this assembly and every loaded assembly that references it.
 * FindKind and FindClass read the dictionaries without taking the lock, so Load has to finish
 * before either of them is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace JsonProtocolBase.JsonMessages
{
    /// <summary>
    /// Вызвать один раз до первой (де)сериализации: даёт имена видам сообщений и сопоставляет вид с классом.
    /// </summary>
    public static class JsonMessageTypesLoader
    {
        /// <summary>
        /// Concurrent Load calls wait on this lock, and once _loaded is set every later call
        /// returns at once.
        /// </summary>
        static readonly object _lock = new object();
        static bool _loaded;
        //тип вида (ClientPcMessageType) -> имя -> экземпляр
        static readonly Dictionary<Type, Dictionary<string, JsonMessageType>> _kinds = new Dictionary<Type, Dictionary<string, JsonMessageType>>();
        //экземпляр вида -> класс сообщения
        static readonly Dictionary<JsonMessageType, Type> _classes = new Dictionary<JsonMessageType, Type>();

        public static void Load()
        {
            lock (_lock)
            {
                if (_loaded)
                    return;
                // The list is materialized so the assembly scan runs once and both passes see the
                // same types.
                var types = GetTypes().ToList();
                foreach (var t in types.Where(t => typeof(JsonMessageType).IsAssignableFrom(t)))
                {
                    var byName = new Dictionary<string, JsonMessageType>();
                    // DeclaredOnly keeps inherited static fields out, so each kind type's
                    // dictionary holds only its own instances, and the field must be of that type
                    // or a subtype.
                    foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
                                       .Where(f => t.IsAssignableFrom(f.FieldType)))
                    {
                        var kind = (JsonMessageType)f.GetValue(null);
                        if (kind == null)
                            continue;
                        // An instance left without a name takes its field's name; for example,
                        // field Foo with a null Name becomes "Foo" on the shared instance itself.
                        if (string.IsNullOrEmpty(kind.Name))
                            kind.Name = f.Name;
                        // Names must be unique within one kind type, but two kind types may reuse
                        // a name.
                        if (byName.ContainsKey(kind.Name))
                            throw new InvalidOperationException($"Duplicate message type {t.FullName}.{kind.Name}");
                        byName.Add(kind.Name, kind);
                    }
                    // A kind type with no matching fields still gets an empty dictionary.
                    _kinds[t] = byName;
                }
                foreach (var t in types.Where(t => typeof(IJsonMessage).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract
                                                   && !t.ContainsGenericParameters && t.GetConstructor(Type.EmptyTypes) != null))
                {
                    // Each class is instantiated once to read MsgType, which is why a public
                    // parameterless constructor is required above. A missing property, a null
                    // value or a value that is not a JsonMessageType skips the class.
                    var kind = t.GetProperty("MsgType", BindingFlags.Public | BindingFlags.Instance)?.GetValue(Activator.CreateInstance(t)) as JsonMessageType;
                    if (kind == null)
                        continue;
                    // Two classes returning the same kind abort the load and name both classes.
                    if (_classes.ContainsKey(kind))
                        throw new InvalidOperationException($"Message type {kind} is claimed by {_classes[kind].FullName} and {t.FullName}");
                    _classes.Add(kind, t);
                }
                // The flag is set only after both passes complete, so an exception leaves it
                // false.
                _loaded = true;
            }
        }

        /// <summary>
        /// Типы этой сборки и сборок, которые на неё ссылаются.
        /// </summary>
        static IEnumerable<Type> GetTypes()
        {
            var own = typeof(JsonMessageType).Assembly;
            var ownName = own.GetName().Name;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Only assemblies already loaded when Load runs are scanned, and references are
                // matched by simple name.
                if (asm != own && asm.GetReferencedAssemblies().All(n => n.Name != ownName))
                    continue;
                Type[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    // When some types fail to load, the ones that did load are still scanned.
                    types = e.Types.Where(t => t != null).ToArray();
                }
                foreach (var t in types)
                    yield return t;
            }
        }

        /// <summary>
        /// Зарегистрированный экземпляр вида kindType (или его наследника) с этим именем, иначе null.
        /// </summary>
        internal static JsonMessageType FindKind(Type kindType, string name)
        {
            // A null name is answered with null before it can reach TryGetValue, which rejects
            // null keys.
            if (name == null)
                return null;
            // Any registered kind type assignable to kindType is searched, and the first match
            // wins; passing typeof(JsonMessageType) searches them all.
            foreach (var pair in _kinds)
                if (kindType.IsAssignableFrom(pair.Key) && pair.Value.TryGetValue(name, out var kind))
                    return kind;
            return null;
        }

        /// <summary>
        /// Класс сообщения вида kindType с этим именем, совместимый с baseType, иначе null.
        /// </summary>
        internal static Type FindClass(Type kindType, string name, Type baseType)
        {
            var kind = FindKind(kindType, name);
            // The result is null when the name is unknown, when no class claims the kind, or when
            // the class does not derive from baseType.
            return kind != null && _classes.TryGetValue(kind, out var cls) && baseType.IsAssignableFrom(cls) ? cls : null;
        }
    }
}
