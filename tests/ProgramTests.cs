using System.Reflection;
using System.Text;
using MetadataExtractor.Formats.Exif;
using Xunit;

namespace PhotoFileOrganizer.Tests;

/// <summary>
/// Runs the program's own entry point on temporary folders. One class, so the tests that redirect
/// the console never run in parallel.
/// </summary>
public class ProgramTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory().FullName;
    private string In => Path.Combine(root, "in");
    private string Out => Path.Combine(root, "out");

    public ProgramTests() => Directory.CreateDirectory(In);

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void MovesImagesByExifDate()
    {
        Write("a.jpg", Jpeg((ExifDirectoryBase.TagDateTimeOriginal, "2019:05:12 10:20:30")));
        Write(Path.Combine("sub", "b.jpg"), Jpeg((ExifDirectoryBase.TagDateTimeDigitized, "2020:11:03 08:00:00")));

        Run("-i", In, "-o", Out);

        Assert.True(File.Exists(Path.Combine(Out, "2019", "05", "a.jpg")));
        Assert.True(File.Exists(Path.Combine(Out, "2020", "11", "b.jpg")));
        Assert.Empty(Directory.GetFiles(In, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void MovesOtherFilesByCreationDate()
    {
        // Files at the top are listed first; one that cannot be moved (a folder holds its name) does not stop the rest
        string blocked = Write("blocked.txt", Encoding.ASCII.GetBytes("text"));
        Directory.CreateDirectory(Path.Combine(CreationFolder(blocked), "blocked.txt"));
        string file = Write(Path.Combine("sub", "note.txt"), Encoding.ASCII.GetBytes("text"));
        string expected = Path.Combine(CreationFolder(file), "note.txt");

        string output = Run("-i", In, "-o", Out);

        Assert.True(File.Exists(expected));
        Assert.Contains("Failed to move file: " + blocked, output);
    }

    [Fact]
    public void LeavesDuplicateNameInPlace()
    {
        string file = Write("note.txt", Encoding.ASCII.GetBytes("new"));
        string existing = Path.Combine(CreationFolder(file), "note.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(existing));
        File.WriteAllText(existing, "old");

        string output = Run("-i", In, "-o", Out);

        Assert.Contains("note.txt already exists", output);
        Assert.Equal("old", File.ReadAllText(existing));
        Assert.True(File.Exists(file));
    }

    [Fact]
    public void MissingOptionPrintsErrorsAndMovesNothing()
    {
        Write("note.txt", Encoding.ASCII.GetBytes("text"));

        string output = Run("-i", In);

        Assert.Contains("MissingRequiredOptionError", output);
        Assert.Single(Directory.GetFiles(In));
    }

    [Fact]
    public void MissingInputFolderIsReported()
    {
        string output = Run("-i", Path.Combine(root, "none"), "-o", Out);

        Assert.Contains("null input path", output);
        Assert.False(Directory.Exists(Out));
    }

    [Fact]
    public void FirstExifTagFoundDecides()
    {
        // DateTime comes before DateTimeOriginal; a DateTime that does not parse sends the file to its creation date
        Write("first.jpg", Jpeg((ExifDirectoryBase.TagDateTime, "2018:03:01 00:00:00"), (ExifDirectoryBase.TagDateTimeOriginal, "2019:05:12 10:20:30")));
        string bad = Write("bad.jpg", Jpeg((ExifDirectoryBase.TagDateTime, "2018:13:45 00:00:00"), (ExifDirectoryBase.TagDateTimeOriginal, "2019:05:12 10:20:30")));
        string expected = Path.Combine(CreationFolder(bad), "bad.jpg");

        Run("-i", In, "-o", Out);

        Assert.True(File.Exists(Path.Combine(Out, "2018", "03", "first.jpg")));
        Assert.True(File.Exists(expected));
    }

    private string Write(string name, byte[] content)
    {
        string path = Path.Combine(In, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>
    /// The output folder a file goes to by its creation date; taken before the run moves it.
    /// </summary>
    private string CreationFolder(string file)
    {
        DateTime created = File.GetCreationTime(file);
        return Path.Combine(Out, $"{created:yyyy}", $"{created:MM}");
    }

    private static string Run(params string[] args)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            Assembly.Load("PhotoFileOrganizer").EntryPoint.Invoke(null, new object[] { args });
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    /// <summary>
    /// A JPEG holding only an Exif segment: IFD0 points at one sub-IFD with 19-character ASCII date tags.
    /// </summary>
    private static byte[] Jpeg(params (int Tag, string Value)[] tags)
    {
        var tiff = new MemoryStream();
        var w = new BinaryWriter(tiff);
        w.Write("II*\0"u8);
        w.Write(8);
        // IFD0: one entry, the sub-IFD pointer, which starts at 8 + 2 + 12 + 4 = 26
        w.Write((ushort)1); w.Write((ushort)ExifIfd0Directory.TagExifSubIfdOffset); w.Write((ushort)4); w.Write(1); w.Write(26); w.Write(0);
        w.Write((ushort)tags.Length);
        int data = 26 + 2 + 12 * tags.Length + 4;
        foreach (var (tag, _) in tags)
        {
            w.Write((ushort)tag); w.Write((ushort)2); w.Write(20); w.Write(data);
            data += 20;
        }
        w.Write(0);
        foreach (var (_, value) in tags)
        {
            w.Write(Encoding.ASCII.GetBytes(value + "\0"));
        }
        w.Flush();

        var jpeg = new MemoryStream();
        int length = 2 + 6 + (int)tiff.Length;
        jpeg.Write(new byte[] { 0xFF, 0xD8, 0xFF, 0xE1, (byte)(length >> 8), (byte)length });
        jpeg.Write("Exif\0\0"u8);
        jpeg.Write(tiff.ToArray());
        jpeg.Write(new byte[] { 0xFF, 0xD9 });
        return jpeg.ToArray();
    }
}
