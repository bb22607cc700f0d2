/*
 * Loads the sound bank, cue and ambience files through a data source and cross-checks them before
 * returning the combined definitions. Each file is read and parsed in turn. Every sound id that
 * the cues and the ambience name is then looked up in the bank. Only when item data is passed is
 * every item id the cues use looked up there too. The first missing file or reference stops
 * loading with a DataLoadException that names the file.
 */
using ObroLor.Core.Data;
using ObroLor.Core.Items;
using ObroLor.Core.Items.Definitions;

namespace ObroLor.Core.Audio;

/// <summary>
/// All sound data: the sound bank, the cues and the ambience. Loading checks them together: every sound a cue or
/// the ambience names must be in the bank, and, when item data is given, every item the cues name must be defined.
/// </summary>
public sealed record AudioDefinitions(
    SoundBankDefinition Sounds,
    AudioCueDefinition Cues,
    AmbienceDefinition Ambience
)
{
    /// <summary>The data files, in the order they are loaded.</summary>
    public static readonly IReadOnlyList<string> Files = ["audio/sounds.json", "audio/cues.json", "audio/ambience.json"];

    public static AudioDefinitions Load(IDataSource source, ItemDefinitions? items = null)
    {
        ArgumentNullException.ThrowIfNull(source);

        // The files are read in the order Files lists, so a missing earlier file throws before
        // later ones are touched; these paths repeat the ones in Files, and the two must stay in
        // step.
        SoundBankDefinition sounds = ReadFile(source, "audio/sounds.json", SoundBankDefinition.Read);
        AudioCueDefinition cues = ReadFile(source, "audio/cues.json", AudioCueDefinition.Read);
        AmbienceDefinition ambience = ReadFile(source, "audio/ambience.json", AmbienceDefinition.Read);

        string cuesFile = source.Describe("audio/cues.json");
        foreach (string id in cues.SoundIds())
        {
            // Cue sounds carry no field path, so errors raised from here name only the file.
            CheckSound(sounds, id, cuesFile);
        }

        string ambianceFile = source.Describe("audio/ambience.json");
        CheckSound(sounds, ambience.TorchSound, ambianceFile, "torch.sound");
        for (int i = 0; i < ambience.Events.Count; i++)
        {
            // The index goes into the field path; a bad sound in the third event is reported as
            // events[2].sound.
            CheckSound(sounds, ambience.Events[i].Sound, ambianceFile, $"events[{i}].sound");
        }

        if (items is not null)
        {
            // Every item the cues name must be one the item data defines.
            var named = new List<ItemDefinitionId>(cues.Swings.Keys);
            named.AddRange(cues.GuardMaterials.Keys);
            named.AddRange(cues.ChopTools);
            foreach (ItemDefinitionId id in named)
            {
                // Keys of Swings and GuardMaterials and the entries of ChopTools are checked
                // alike; the first id that Find does not return is reported, with an empty field
                // path.
                if (items.Find(id) is null)
                {
                    throw new DataLoadException(cuesFile, string.Empty,
                        $"names item \"{id}\", which data/items/items.json does not define");
                }
            }
        }

        return new AudioDefinitions(sounds, cues, ambience);
    }

    private static void CheckSound(SoundBankDefinition sounds, string id, string file, string field = "")
    {
        if (!sounds.Sounds.ContainsKey(id))
        {
            throw new DataLoadException(file, field,
                $"names sound \"{id}\", which data/audio/sounds.json does not define");
        }
    }

    private static T ReadFile<T>(IDataSource source, string path, Func<DataObject, T> read)
    {
        string file = source.Describe(path);
        // A null result means the path is absent and becomes a load error; otherwise ReadRoot
        // parses the text and passes the root object to the given reader.
        string? text = source.TryReadText(path);

        if (text is null)
        {
            throw new DataLoadException(file, string.Empty, "file not found");
        }

        return DataObject.ReadRoot(file, text, read);
    }
}
