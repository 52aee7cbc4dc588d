// Example host: does what the host platform does when it runs one of the plug-in's processes,
// with the current folder as the site root.
using FLEXYGO.Configuration.Tokens;
using FLEXYGO.Processing;

using flxFaceRecognition;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

static class Program
{
    static int Main(string[] args)
    {
        // Site paths such as "~/models" map under the working folder; the helper, passed by ref,
        // collects Success, Data, WarningMessage and LastException.
        var Ret = new ProcessManager.ProcessHelper { ConfToken = new ConfToken(Environment.CurrentDirectory) };

        switch (args.FirstOrDefault())
        {
            case "GenerateEncodings":
                FaceRecognition.GenerateEncodings(null, ref Ret);
                break;
            case "FindFaces" when args.Length >= 4:
                // Tolerance is parsed with the invariant culture, so "0.6" reads the same under
                // any locale; the optional fifth argument becomes FilterIds, or null when it is
                // missing.
                FaceRecognition.FindFaces(null, args[1], args[2], double.Parse(args[3], CultureInfo.InvariantCulture), args.ElementAtOrDefault(4), ref Ret);
                break;
            case "FindFacesB64" when args.Length >= 3:
                // The picture text comes from standard input, read to its end, in place of a file
                // argument.
                FaceRecognition.FindFacesB64(null, Console.In.ReadToEnd(), args[1], double.Parse(args[2], CultureInfo.InvariantCulture), args.ElementAtOrDefault(3), ref Ret);
                break;
            default:
                Console.Error.WriteLine("usage: example.exe GenerateEncodings\n" +
                    "       example.exe FindFaces <file> <ObjectName> <Tolerance> [FilterIds]\n" +
                    "       example.exe FindFacesB64 <ObjectName> <Tolerance> [FilterIds] < picture.b64");
                // The exit code is 2 for bad arguments, 1 for a failed process and 0 for success.
                return 2;
        }

        Console.WriteLine("Success: " + Ret.Success);

        // When the process stores no "Faces" entry, no faces are printed.
        if (Ret.Data.TryGetValue("Faces", out var faces))
            foreach (var face in (List<FaceRecognition.Face>)faces)
            {
                // A face whose nearest object is null prints "none".
                Console.WriteLine($"Face {face.FaceId}: Top {face.Top}, Left {face.Left}, Width {face.Width}, Height {face.Height}, most posible object: {face.MostPosibleObject?.ObjectId ?? "none"}");
                foreach (var related in face.RelatedObjects) Console.WriteLine($"  ObjectId {related.ObjectId}, Distance {related.Distance:0.####}");
            }

        if (Ret.WarningMessage != null) Console.WriteLine("Warning: " + Ret.WarningMessage);

        if (Ret.Success) return 0;

        Console.WriteLine(Ret.LastException.GetType().Name + ": " + Ret.LastException.Message);
        return 1;
    }
}
