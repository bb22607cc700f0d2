/*
 * Loads the component and composite lists from two fixed files in a data source. Each list is kept
 * in file order and also indexed by identifier. Load reads the components file, then the objects
 * file, and only then builds both indexes, so a missing file, a malformed file or a repeated id
 * stops loading before any instance exists. Lookups come in two forms: the Find methods return a
 * default for an unknown id, and the Get methods throw.
 */
namespace ObroLor.Core.Generation.Definitions;

using ObroLor.Core.Data;

/// <summary>
/// The structure library: the block parts a build is given from (<see cref="ComponentDefinition"/>) and the
/// named composites that reference them (<see cref="ObjectDefinition"/>).
/// </summary>
public sealed class StructureDefinitions
{
    /// <summary>Path of the component definitions within a pack or the default resources.</summary>
    public const string ComponentsFilePath = "structures/components.json";

    /// <summary>Path of the composite definitions within a pack or the default resources.</summary>
    public const string ObjectsFilePath = "structures/objects.json";

    /// <summary>
    /// These ordinal-keyed maps come from Index, one entry per item in the matching list. Nothing
    /// here changes them after construction, so they always agree with Components and Objects.
    /// </summary>
    private readonly Dictionary<string, ComponentDefinition> _components;
    private readonly Dictionary<string, ObjectDefinition> _objects;

    /// <summary>
    /// The constructor is private, so instances come only from Load. That guarantees each map holds
    /// exactly the items of its list, with no repeated ids.
    /// </summary>
    private StructureDefinitions(
        IReadOnlyList<ComponentDefinition> components,
        Dictionary<string, ComponentDefinition> componentsById,
        IReadOnlyList<ObjectDefinition> objects,
        Dictionary<string, ObjectDefinition> objectsById)
    {
        Components = components;
        _components = componentsById;
        Objects = objects;
        _objects = objectsById;
    }

    /// <summary>Every authored component, in file order.</summary>
    public IReadOnlyList<ComponentDefinition> Components { get; }

    /// <summary>Every authored object, in file order.</summary>
    public IReadOnlyList<ObjectDefinition> Objects { get; }

    /// <summary>Available components by identifier.</summary>
    public ComponentDefinition FindComponent(string id)
    {
        // GetValueOrDefault yields default for an unknown id, which the ?? in GetComponent treats
        // as absent. Because the keys are ordinal, "Gate" and "gate" are looked up separately.
        return _components.GetValueOrDefault(id);
    }

    /// <summary>Available objects by identifier.</summary>
    public ObjectDefinition FindObject(string id)
    {
        return _objects.GetValueOrDefault(id);
    }

    /// <summary>Existing component by identifier.</summary>
    /// <exception cref="KeyNotFoundException">Missing component.</exception>
    public ComponentDefinition GetComponent(string id)
    {
        // This delegates to FindComponent, so the same lookup rules apply. The exception message
        // quotes the id that was asked for.
        return FindComponent(id) ?? throw new KeyNotFoundException($"No structure component \"{id}\".");
    }

    /// <summary>Existing object by identifier.</summary>
    /// <exception cref="KeyNotFoundException">Missing object.</exception>
    public ObjectDefinition GetObject(string id)
    {
        return FindObject(id) ?? throw new KeyNotFoundException($"No structure object \"{id}\".");
    }

    /// <summary>
    /// Reads and decodes both files; errors carry the offending file's path and the exact field path.
    /// <para>
    /// The object files are only decoded here — they reference parts, so checking those references is the job of
    /// the structure store, which sees both the parts and the passable kinds the build should recognise.
    /// </para>
    /// </summary>
    /// <param name="source">Data source.</param>
    public static StructureDefinitions Load(IDataSource source)
    {
        // The null check runs up front, so a null source fails with an argument error before any
        // file is touched.
        ArgumentNullException.ThrowIfNull(source);

        // Components are read before objects, so when both files are broken, only the components
        // file's error is reported.
        var components = ReadList(source, ComponentsFilePath, "components", ComponentDefinition.Read);
        var objects = ReadList(source, ObjectsFilePath, "objects", ObjectDefinition.Read);
        // Indexing runs only after both lists have parsed. A repeated component id is therefore
        // reported only if the objects file also loads.
        return new StructureDefinitions(
            components,
            Index(source, ComponentsFilePath, "components", components, component => component.Id),
            objects,
            Index(source, ObjectsFilePath, "objects", objects, item => item.Id));
    }

    /// <summary>
    /// Reads one definition file's list; a missing file is an error.
    /// </summary>
    /// <param name="source">Data source.</param>
    /// <param name="path">Source path.</param>
    /// <param name="field">List field.</param>
    /// <param name="read">Read delegate.</param>
    private static IReadOnlyList<T> ReadList<T>(IDataSource source, string path, string field, Func<DataObject, T> read)
    {
        // The description is taken before reading so the not-found error can name the file. The
        // empty field path marks an error about the file as a whole rather than about one field.
        var description = source.Describe(path);
        var text = source.TryReadText(path)
            ?? throw new DataLoadException(description, string.Empty, "file not found");

        // ReadRoot is given the same description, so errors raised while decoding the list are
        // attributed to this file.
        return DataObject.ReadRoot(description, text, root => root.GetObjectArray(field, read, 1));
    }

    /// <summary>
    /// Indexes definitions by identifier, rejecting duplicates: two definitions under one identifier could not
    /// both ever be built, and which one won would be quietly load-order dependent.
    /// </summary>
    /// <param name="source">Data source.</param>
    /// <param name="path">Source path.</param>
    /// <param name="field">List field.</param>
    /// <param name="items">Definitions to index.</param>
    /// <param name="id">Identifier of a definition.</param>
    private static Dictionary<string, T> Index<T>(
        IDataSource source,
        string path,
        string field,
        IReadOnlyList<T> items,
        Func<T, string> id)
    {
        // Ordinal comparison matches ids exactly, with no case folding and no culture rules.
        var index = new Dictionary<string, T>(StringComparer.Ordinal);
        for (var i = 0; i < items.Count; i++)
        {
            // TryAdd keeps the first entry and returns false on a repeat. For ids a, b, a, the
            // throw comes at i = 2 with the path components[2].id, which points at the second
            // occurrence.
            if (!index.TryAdd(id(items[i]), items[i]))
            {
                throw new DataLoadException(
                    source.Describe(path),
                    $"{field}[{i}].id",
                    $"duplicate id \"{id(items[i])}\"");
            }
        }

        return index;
    }
}
