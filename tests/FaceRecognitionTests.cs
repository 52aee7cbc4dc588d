/*
 * The constructor builds the site and makes it current, KnownStaffAndGroup stores reference
 * encodings through GenerateEncodings, and FindFaces with Faces runs a search and sorts its faces
 * from left to right. With the stub library, each black shape drawn on white counts as a face, and
 * a shape's encoding depends on its bounding box and not on where it lies, so a shape drawn at two
 * places matches itself. The tests check which object is nearest, the face boxes, the id filter,
 * and how failures show in Success, WarningMessage and LastException.
 */
using FLEXYGO.Configuration.Tokens;
using FLEXYGO.Data;
using FLEXYGO.Processing;

using flxFaceRecognition;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

using Xunit;

// Each test builds a site of its own in a new folder: a SQLite configuration database from
// src/schema.sql, a models folder for the object "staff", and pictures of black shapes.
public class FaceRecognitionTests
{
    private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly DataManager db;

    public FaceRecognitionTests()
    {
        Directory.CreateDirectory(Path.Combine(root, "photos"));
        Directory.CreateDirectory(Path.Combine(root, "models"));
        // The models folder must exist, since a settings row whose folder is missing makes
        // GenerateEncodings fail, as the last part of the third test shows; the stub reads no
        // model, so the file's content does not matter.
        File.WriteAllText(Path.Combine(root, "models", "model.dat"), "model");
        // The current directory is shared by the whole process, so each test points it at its own
        // folder.
        Directory.SetCurrentDirectory(root);

        db = new DataManager("ConfConnectionString");
        // The schema is read from the test assembly's folder and creates the tables that the
        // inserts below use.
        db.ExecuteSql(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql")));
        // "~/models" is a site path, which ConfToken maps to the models folder under this test's
        // root.
        db.ExecuteSql("INSERT INTO Objects_Images_Recognition_Settings (ObjectName, Models) VALUES (@p0, @p1)", "staff", "~/models");
    }

    /// <summary>
    /// Each shape is 40 wide and 60 tall with its top at y 20, so only the shape and its left edge
    /// differ.
    /// </summary>
    private static void Ellipse(Graphics g, int x) => g.FillEllipse(Brushes.Black, x, 20, 40, 60);

    private static void Box(Graphics g, int x) => g.FillRectangle(Brushes.Black, x, 20, 40, 60);

    private static void Triangle(Graphics g, int x) => g.FillPolygon(Brushes.Black, new[] { new Point(x, 80), new Point(x + 20, 20), new Point(x + 40, 80) });

    /// <summary>
    /// The site path is returned rather than the file path, as the plug-in maps it through
    /// ConfToken.
    /// </summary>
    private string Picture(string name, Action<Graphics> draw)
    {
        using (var bitmap = new Bitmap(300, 100))
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.White);
            draw(g);
            bitmap.Save(Path.Combine(root, "photos", name), ImageFormat.Png);
        }

        return "~/photos/" + name;
    }

    /// <summary>
    /// FaceEncodings is left null by default, so GenerateEncodings computes it from the picture.
    /// </summary>
    private void Reference(string objectId, string path, string encoding = null) =>
        db.ExecuteSql("INSERT INTO Objects_Images_Recognition (ObjectId, ObjectName, Path, FaceEncodings) VALUES (@p0, 'staff', @p1, @p2)", objectId, path, encoding);

    private ProcessManager.ProcessHelper Helper() => new ProcessManager.ProcessHelper { ConfToken = new ConfToken(root) };

    // Encodes an ellipse as "ana" and a box as "ben", and draws a group of the ellipse, the box
    // and a triangle, each at another place.
    private string KnownStaffAndGroup()
    {
        // Ana's ellipse lies at x 200 here and at x 10 in the group, which the zero-distance check
        // in the first test relies on.
        Reference("ana", Picture("ana.png", g => Ellipse(g, 200)));
        Reference("ben", Picture("ben.png", g => Box(g, 20)));
        var Ret = Helper();
        Assert.True(FaceRecognition.GenerateEncodings(null, ref Ret));

        return Picture("group.png", g => { Ellipse(g, 10); Box(g, 110); Triangle(g, 230); });
    }

    /// <summary>
    /// Faces are sorted by Left, so indexes 0, 1 and 2 are the ellipse, the box and the triangle
    /// whatever order the search returns them in.
    /// </summary>
    private static List<FaceRecognition.Face> Faces(ProcessManager.ProcessHelper Ret)
    {
        Assert.True(Ret.Success, Ret.LastException?.ToString());
        return ((List<FaceRecognition.Face>)Ret.Data["Faces"]).OrderBy(f => f.Left).ToList();
    }

    private List<FaceRecognition.Face> FindFaces(string file, double tolerance, object filterIds)
    {
        var Ret = Helper();
        FaceRecognition.FindFaces(null, file, "staff", tolerance, filterIds, ref Ret);
        return Faces(Ret);
    }

    private static string[] MostPosible(List<FaceRecognition.Face> faces) => faces.Select(f => f.MostPosibleObject?.ObjectId).ToArray();

    [Fact]
    public void GenerateEncodingsThenFindFacesNamesTheKnownFaces()
    {
        var faces = FindFaces(KnownStaffAndGroup(), 0.6, null);

        // At tolerance 0.6 the triangle matches neither reference, so its nearest object is null.
        Assert.Equal(new[] { "ana", "ben", null }, MostPosible(faces));
        // The box was drawn at (110, 20) with size 40 by 60, and it comes back with exactly that
        // box.
        Assert.Equal(new[] { 110, 20, 40, 60 }, new[] { faces[1].Left, faces[1].Top, faces[1].Width, faces[1].Height });
        Assert.Equal(0, faces[0].MostPosibleObject.Distance, 6);
    }

    [Fact]
    public void FindFacesB64TakesADataUrl()
    {
        var group = KnownStaffAndGroup();
        var Ret = Helper();

        // The picture is passed as a data URL, prefix included, and must give the same boxes as
        // the file-based search.
        FaceRecognition.FindFacesB64(null, "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(Path.Combine(root, "photos", "group.png"))), "staff", 0.6, null, ref Ret);

        var faces = Faces(Ret);
        Assert.Equal(new[] { "ana", "ben", null }, MostPosible(faces));
        Assert.Equal(FindFaces(group, 0.6, null).Select(f => f.Left + "," + f.Top + "," + f.Width + "," + f.Height), faces.Select(f => f.Left + "," + f.Top + "," + f.Width + "," + f.Height));
    }

    [Fact]
    public void GenerateEncodingsRecordsPicturesWithoutAFaceAndFailsWithoutModels()
    {
        Reference("nobody", Picture("empty.png", g => { }));
        Reference("ana", Picture("ana.png", g => Ellipse(g, 200)));
        var Ret = Helper();

        Assert.True(FaceRecognition.GenerateEncodings(null, ref Ret));
        // A picture without a face only adds a warning; the run still returns true.
        Assert.Equal("Some pictures has encoding errors", Ret.WarningMessage);
        var rows = db.DataTable("SELECT ObjectId, FaceEncodings, LastError FROM Objects_Images_Recognition ORDER BY ObjectId").Rows;
        // Rows are ordered by ObjectId, so row 0 is "ana" and row 1 is "nobody".
        Assert.False(rows[0]["FaceEncodings"] is DBNull);
        Assert.True(rows[0]["LastError"] is DBNull);
        Assert.True(rows[1]["FaceEncodings"] is DBNull);
        Assert.Equal("Can't find any face in this picture", rows[1]["LastError"]);

        // The second settings row points at a models folder that does not exist, and that alone
        // makes the whole run return false, even though "staff" is still set up correctly.
        db.ExecuteSql("INSERT INTO Objects_Images_Recognition_Settings (ObjectName, Models) VALUES (@p0, @p1)", "visitors", "~/nowhere");
        Ret = Helper();
        Assert.False(FaceRecognition.GenerateEncodings(null, ref Ret));
        Assert.IsType<InvalidOperationException>(Ret.LastException);
    }

    [Fact]
    public void FindFacesKeepsTheFilteredIdsAndTheNearestWithinTolerance()
    {
        var group = KnownStaffAndGroup();

        // Tolerance 100 lets every distance through, so only the filter limits RelatedObjects; the
        // filter holds "ben" and a quoted id, padded with a space, that has no reference row.
        var faces = FindFaces(group, 100, "ben| 'nobody'");
        Assert.All(faces, f => Assert.Equal(new[] { "ben" }, f.RelatedObjects.Select(o => o.ObjectId)));

        faces = FindFaces(group, 100, null);
        // Without a filter, both references are related to every face.
        Assert.All(faces, f => Assert.Equal(2, f.RelatedObjects.Count));
        Assert.Equal(new[] { "ana", "ben" }, MostPosible(faces).Take(2));
    }

    [Fact]
    public void FindFacesFailsOnAStoredEncodingThatIsNoDoubleArray()
    {
        // The stored encoding is base64 text that FindFaces must refuse as a double array,
        // returning false with InvalidDataException.
        Reference("ana", "~/photos/ana.png", Convert.ToBase64String(new byte[64]));
        var Ret = Helper();

        Assert.False(FaceRecognition.FindFaces(null, Picture("group.png", g => Box(g, 10)), "staff", 0.6, null, ref Ret));
        Assert.IsType<InvalidDataException>(Ret.LastException);
    }
}
