/*
 * Lists the supported game settings, each with its numeric choices. Profile selections are checked
 * against this list and written out as "key = value" lines. Every setting also accepts -1, meaning
 * the current game value is kept.
 */
namespace DordeLix.Core;
public sealed record GameOptionChoice(int Value,string Label);
public sealed record GameOption(string Key,string Label,string Help,GameOptionChoice[] Choices);
public static class GameOptions
{
 public static readonly GameOption[]Catalog=
 [
  new("0000","Mipmapping","Controls filtering of distant textures; higher settings may use more graphics resources.",Choices("Off","1 · Lowest","2","3","4","5","6 · Highest")),
  new("0011","Environment animation","Animation of scenery such as water and vegetation.",Choices("Off","Normal","Smooth")),
  new("0017","Bump mapping","Surface lighting detail on supported textures.",Choices("Off","On")),
  new("0018","Texture compression","Less compression uses more graphics memory.",Choices("High compression","Low compression","Uncompressed")),
  new("0019","Map texture compression","Compression of map textures.",Choices("Compressed","Uncompressed")),
  new("0036","Font quality","The game's font compression setting; optional DAT packs also affect its appearance.",Choices("Compressed","Uncompressed","High quality")),
  new("0007","Game sound","Enable or mute the game's audio. Music and effect volumes are adjusted in game.",Choices("Off","On")),
  new("0035","Sound in background","Keep playing sound when another window has focus.",Choices("Off","On")),
  new("0029","Simultaneous sounds","Maximum number of sounds played at once.",[new(-1,"Use current game setting"),.. Enumerable.Range(12,9).Select(i=>new GameOptionChoice(i,i.ToString()))]),
  new("0022","Play opening movie","Show the FFXI opening movie before character selection.",Choices("Off","On")),
  new("0023","Simplified character creation","Use simplified visuals in character creation.",Choices("Off","On")),
  new("0021","Hardware mouse","Use the hardware mouse cursor.",Choices("Off","On")),
  new("0040","Graphics stabilization","The official client's graphics stabilization option.",Choices("Off","On")),
  new("0043","Full-resolution game screenshots","Applies to the game's built-in screenshots, not Ashita's screenshot plugin.",Choices("Off","On")),
  new("0044","Maintain window aspect ratio","Keep the game's window proportions when resizing.",Choices("Off","On"))];
 /// <summary>
 /// Prepends -1 and numbers the labels from 0. For example, ("Off","On") gives -1, 0 Off and 1 On,
 /// and the mipmapping list runs 0–6.
 /// </summary>
 static GameOptionChoice[] Choices(params string[] labels)=>[new(-1,"Use current game setting"),.. labels.Select((label,i)=>new GameOptionChoice(i,label))];
 /// <summary>
 /// Each entry must name a catalog key and one of that key's listed values. For example, 0029
 /// accepts -1 or 12–20, so 21 throws.
 /// </summary>
 public static void Validate(Dictionary<string,int> options){if(options is null||options.Count>Catalog.Length||options.Any(pair=>!Catalog.Any(option=>option.Key==pair.Key&&option.Choices.Any(choice=>choice.Value==pair.Value))))throw new ArgumentException("Choose a supported FFXI game setting.");}
 /// <summary>
 /// Emits all 15 catalog keys in catalog order, writing -1 for any key the profile omits. Lines are
 /// joined with "\n", with no trailing newline.
 /// </summary>
 public static string Overrides(PlayerProfile profile){Validate(profile.GameOptions);return string.Join("\n",Catalog.Select(option=>option.Key+" = "+profile.GameOptions.GetValueOrDefault(option.Key,-1)));}
}
