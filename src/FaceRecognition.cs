/*
 * Matches faces in a picture against stored face encodings of known objects, and fills in missing
 * encodings for stored images. GenerateEncodings reads each object's model folder from the
 * settings table, encodes every image row still lacking FaceEncodings via getFaceEncoding, and
 * writes either a base64 BinaryFormatter payload or the error text back to that row. FindFaces and
 * FindFacesB64 take a mapped file path or a base64 image, call checkPicture and put its face list
 * in Ret.Data under "Faces". checkPicture decodes the stored encodings with readEncoding, locates
 * faces, encodes them and attaches every known object within the tolerance distance.
 */
using FaceRecognitionDotNet;

using FLEXYGO.Configuration.Tokens;
using FLEXYGO.Data;
using FLEXYGO.Objects;
using FLEXYGO.Processing;
using FLEXYGO.Utilities.General;

using Microsoft.VisualBasic.CompilerServices;

using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;

namespace flxFaceRecognition
{
    public class FaceRecognition
    {
        /// <summary>
        /// The relative File is mapped to a physical path before detection; a null or DBNull
        /// FilterIds becomes an empty string, which means no ObjectId filter. Exceptions are stored
        /// in Ret instead of thrown, and the return value mirrors Ret.Success.
        /// </summary>
        public static bool FindFaces(IEntity Entity, string File, string ObjectName, double Tolerance, object FilterIds, ref ProcessManager.ProcessHelper Ret)
        {
            try
            {
                if (FilterIds == null || FilterIds == DBNull.Value) FilterIds = "";

                Ret.Data.Add("Faces", checkPicture(Ret.ConfToken.MapPath(File), false, ObjectName, Ret.ConfToken, Tolerance, Conversions.ToString(FilterIds)));

                Ret.Success = true;
            }

            catch (Exception ex)
            {
                Ret.Success = false;
                Ret.LastException = ex;
            }

            return Ret.Success;
        }

        public static bool FindFacesB64(IEntity Entity, string File, string ObjectName, double Tolerance, object FilterIds, ref ProcessManager.ProcessHelper Ret)
        {
            try
            {
                if (FilterIds == null || FilterIds == DBNull.Value) FilterIds = "";

                // Strips a data URI prefix so only the payload is decoded, e.g.
                // "data:image/png;base64,iVBOR" keeps "iVBOR" (the 7 characters of "base64," are
                // skipped).
                if (File.Contains("base64,")) File = File.Substring(File.IndexOf("base64,") + 7);

                Ret.Data.Add("Faces", checkPicture(File, true, ObjectName, Ret.ConfToken, Tolerance, Conversions.ToString(FilterIds)));

                Ret.Success = true;
            }

            catch (Exception ex)
            {
                Ret.Success = false;
                Ret.LastException = ex;
            }

            return Ret.Success;
        }

        /// <summary>
        /// A settings row whose model folder is missing or empty aborts the whole run, while a
        /// failure on one image only records LastError, sets the warning and moves on. Only rows
        /// with a null FaceEncodings are read, so a rerun skips encoded images and retries failed
        /// ones.
        /// </summary>
        public static bool GenerateEncodings(IEntity Entity, ref ProcessManager.ProcessHelper Ret)
        {
            try
            {
                var dmConfig = new DataManager("ConfConnectionString");

                var dtSettings = dmConfig.DataTable("SELECT ObjectName, Models FROM Objects_Images_Recognition_Settings");

                foreach (DataRow drSetting in dtSettings.Rows)
                {
                    var Models = Ret.ConfToken.MapPath(Conversions.ToString(drSetting["Models"]));

                    if (!Directory.Exists(Models) || new DirectoryInfo(Models).GetFiles().Length == 0)
                        throw new InvalidOperationException("Can't find any model in " + Ret.ConfToken.MapPath(Conversions.ToString(drSetting["Models"])));

                    var ObjectName = Conversions.ToString(drSetting["ObjectName"]);
                    var dtImages = dmConfig.DataTable(string.Format("SELECT ImageId, Path FROM Objects_Images_Recognition Where ObjectName='{0}' and FaceEncodings is null", sqlEscape(ObjectName)));

                    foreach (DataRow drImage in dtImages.Rows)
                    {
                        try
                        {
                            var encodingValue = getFaceEncoding(Ret.ConfToken.MapImagePath(Conversions.ToString(drImage["Path"])), Models);

                            // Only a non-blank encoding is written, and a successful write also
                            // clears any LastError left by an earlier attempt.
                            if (!encodingValue.IsBlank()) dmConfig.ExecuteSql(string.Format("Update Objects_Images_Recognition set FaceEncodings='{0}',LastError=null Where ImageId='{1}'", sqlEscape(encodingValue), sqlEscape(drImage["ImageId"])));
                        }
                        catch (Exception ex)
                        {
                            Ret.WarningMessage = "Some pictures has encoding errors";
                            dmConfig.ExecuteSql(string.Format("Update Objects_Images_Recognition set LastError='{0}' Where ImageId='{1}'", sqlEscape(ex.Message), sqlEscape(drImage["ImageId"])));
                        }

                    }
                }

                Ret.Success = true;
            }
            catch (Exception ex)
            {
                Ret.Success = false;
                Ret.LastException = ex;
            }

            return Ret.Success;
        }

        /// <summary>
        /// Returns null when the file does not exist. Only the first face's encoding is kept, so an
        /// image with several faces stores one of them. The detector is created from the model
        /// folder on every call.
        /// </summary>
        public static object getFaceEncoding(string file, string models)
        {
            if (System.IO.File.Exists(file))
            {
                using (var detector = FaceRecognitionDotNet.FaceRecognition.Create(models))
                {
                    using (FaceRecognitionDotNet.Image unknownImage = FaceRecognitionDotNet.FaceRecognition.LoadImageFile(file))
                    using (var ms = new System.IO.MemoryStream())
                    {
                        var bf = new BinaryFormatter();

                        var unknownEncodings = detector.FaceEncodings(unknownImage, null, 1, PredictorModel.Small);

                        // With no face found this throws, and GenerateEncodings stores the message
                        // in LastError.
                        if (unknownEncodings.Count() == 0) throw new ArgumentException("Can't find any face in this picture");

                        // The raw double[] is serialized with BinaryFormatter; readEncoding parses
                        // exactly this layout when the value is read back.
                        bf.Serialize(ms, unknownEncodings.ElementAtOrDefault(0).GetRawEncoding());
                        foreach (var unknownEncoding in unknownEncodings) unknownEncoding.Dispose();

                        return Convert.ToBase64String(ms.ToArray());
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// faceEncodings and knownFaceEncoding are built in the same order, so index c of the
        /// distances returned later maps back to faceEncodings[c]. Known encodings are loaded
        /// before the picture is examined, so a bad stored value fails the whole call.
        /// </summary>
        public static List<Face> checkPicture(string file, bool IsB64, string ObjectName, ConfToken confToken, double tolerance = 0.6, string FilterIds = "")
        {
            #region Variables
            // Get Models
            var dmConfig = new DataManager("ConfConnectionString");
            string Models = Convert.ToString(dmConfig.GetValue(string.Format(
                        @"SELECT Models FROM Objects_Images_Recognition_Settings WHERE ObjectName = '{0}';", sqlEscape(ObjectName))));

            Models = confToken.MapPath(Models);

            if (!Directory.Exists(Models) || new DirectoryInfo(Models).GetFiles().Length == 0)
                throw new InvalidOperationException("Can't find any model in " + Models);

            // Get Known models
            var where = string.Format("ObjectName='{0}' and FaceEncodings is not null", sqlEscape(ObjectName));

            // FilterIds is pipe-separated; each id is trimmed of spaces and then of surrounding
            // single quotes before escaping, e.g. "A| 'B' " yields " AND ObjectId in ( 'A','B')".
            if (!FilterIds.IsBlank()) where += " AND ObjectId in ( " + string.Join(",", FilterIds.Split('|').Select(id => "'" + sqlEscape(id.Trim().Trim('\'')) + "'")) + ")";

            var knownModels = new EntityCollection("sysObjectImagesRecognition", where, confToken);
            var faceEncodings = new ObjectsData();

            foreach (object knownModel in knownModels)
            {
                // Each stored value is base64 text of the BinaryFormatter payload, parsed by
                // readEncoding rather than deserialized; the fields are read from the entity by
                // name through late binding.
                using (var ms = new MemoryStream(Convert.FromBase64String(Conversions.ToString(NewLateBinding.LateIndexGet(knownModel, new object[] {
                    "FaceEncodings" }, null)))))
                {
                    ms.Position = 0;

                    faceEncodings.Add(new ObjectData(
                        Conversions.ToString(NewLateBinding.LateIndexGet(knownModel, new object[] {
                            "ObjectId"}, null)),
                        Conversions.ToString(NewLateBinding.LateIndexGet(knownModel, new object[] {
                        "ObjectName"}, null)),
                        FaceRecognitionDotNet.FaceRecognition.LoadFaceEncoding(readEncoding(ms)))
                    );
                }
            }

            var knownFaceEncoding = faceEncodings.toFaceEncoding();

            #endregion

            var arrFaces = new List<Face>();

            using (var detector = FaceRecognitionDotNet.FaceRecognition.Create(Models))
            {

                FaceRecognitionDotNet.Image unknownImage;

                // Base64 input is decoded into a Bitmap; a file path is loaded directly from disk.
                if (IsB64)
                {
                    var Image = System.Convert.FromBase64String(file);

                    using (var ms = new System.IO.MemoryStream(Image))
                    {
                        using (var bt = new Bitmap(ms))
                            unknownImage = FaceRecognitionDotNet.FaceRecognition.LoadImage(bt);
                    }
                }
                else
                {
                    unknownImage = FaceRecognitionDotNet.FaceRecognition.LoadImageFile(file);
                }

                // The order of locations sets FaceId: the first location becomes face 0, the next
                // face 1, and so on.
                var locations = detector.FaceLocations(unknownImage, 1, Model.Hog);

                var cFace = 0;

                foreach (var f in locations)
                {
                    arrFaces.Add(new Face(cFace, f.Top, f.Bottom, f.Left, f.Right));
                    cFace += 1;
                }

                if (arrFaces.Count > 0)
                {
                    // The encodings are computed for these same locations, so walking them in
                    // order with cFace lines each encoding up with its Face in arrFaces.
                    var unknownEncodings = detector.FaceEncodings(unknownImage, locations, 1, PredictorModel.Small);
                    cFace = 0;

                    foreach (var unknownEncoding in unknownEncodings)
                    {
                        var fD = FaceRecognitionDotNet.FaceRecognition.FaceDistances(knownFaceEncoding, unknownEncoding);

                        // Each known object whose distance is within tolerance is attached; with
                        // tolerance 0.6 and distances [0.45, 0.72, 0.58], known objects 0 and 2
                        // are added. A face can end with no matches or with several.
                        for (int c = 0; c < fD.Count(); c++)
                            if (fD.ElementAtOrDefault(c) <= tolerance) arrFaces[cFace].RelatedObjects.Add(new RelatedObject(faceEncodings[c], fD.ElementAtOrDefault(c)));

                        unknownEncoding.Dispose();

                        cFace += 1;
                    }
                }

                unknownImage.Dispose();

            }

            return arrFaces;
        }

        private static string sqlEscape(object value)
        {
            // Doubles single quotes for use inside SQL string literals, e.g. "a'b" becomes "a''b".
            return Conversions.ToString(value)?.Replace("'", "''");
        }

        // Reads a double[] written by BinaryFormatter (header record followed by an ArraySinglePrimitive record of doubles)
        private static double[] readEncoding(Stream stream)
        {
            var reader = new BinaryReader(stream);

            // Record type 0 is the serialization header; its 16 remaining bytes are skipped.
            if (reader.ReadByte() != 0) throw new InvalidDataException("Invalid face encoding");
            reader.ReadBytes(16);

            // Record type 15 is expected next; the object id is skipped, then the element count is
            // read and the primitive type code 6 (double) is checked.
            if (reader.ReadByte() != 15) throw new InvalidDataException("Invalid face encoding");
            reader.ReadInt32();
            var length = reader.ReadInt32();
            if (reader.ReadByte() != 6) throw new InvalidDataException("Invalid face encoding");
            // Rejects a count that the remaining bytes cannot hold, 8 per double, so corrupt data
            // cannot force a huge allocation; 128 values need at least 1024 bytes left.
            if (length < 0 || length > (stream.Length - stream.Position) / 8) throw new InvalidDataException("Invalid face encoding");

            var values = new double[length];
            for (int i = 0; i < length; i++) values[i] = reader.ReadDouble();

            return values;
        }

        /// <summary>
        /// A detected face's pixel box plus every known object matched to it; Width and Height come
        /// from the box, e.g. Left 10 and Right 60 give Width 50.
        /// </summary>
        public class Face
        {
            public int Top;
            public int Bottom;
            public int Left;
            public int Right;
            public int FaceId;
            public List<RelatedObject> RelatedObjects;

            public int Width { get { return Right - Left; } }

            public int Height { get { return Bottom - Top; } }

            public Face(int FaceId, int Top, int Bottom, int Left, int Right)
            {
                RelatedObjects = new List<RelatedObject>();
                this.Top = Top;
                this.Bottom = Bottom;
                this.Left = Left;
                this.Right = Right;
                this.FaceId = FaceId;
            }

            /// <summary>
            /// Picks the match with the smallest distance; on a tie the earlier entry stays, and it
            /// is null when nothing matched.
            /// </summary>
            public RelatedObject MostPosibleObject
            {
                get
                {
                    RelatedObject ret = null;

                    foreach (RelatedObject o in this.RelatedObjects)
                    {
                        if (ret == null) ret = o;
                        else if (o.Distance < ret.Distance) ret = o;
                    }

                    return ret;
                }
            }
        }

        public class RelatedObject : ObjectData
        {
            public double Distance;

            /// <summary>
            /// Copies the matched known object's id, name and encoding reference and adds the
            /// distance to this face.
            /// </summary>
            public RelatedObject(ObjectData od, double distance) : base(od.ObjectId, od.ObjectName, od.FaceEncodings) => Distance = distance;
        }

        /// <summary>
        /// toFaceEncoding keeps list order, which checkPicture relies on to map distance indexes
        /// back to objects.
        /// </summary>
        public class ObjectsData : List<ObjectData>
        {
            public List<FaceEncoding> toFaceEncoding()
            {
                var ret = new List<FaceEncoding>();

                foreach (var o in this) ret.Add(o.FaceEncodings);

                return ret;
            }
        }

        /// <summary>
        /// One known image's object id, object name and decoded encoding.
        /// </summary>
        public class ObjectData
        {
            public string ObjectId;
            public string ObjectName;
            public FaceEncoding FaceEncodings;

            public ObjectData(string ObjectId, string ObjectName, FaceEncoding FaceEncodings)
            {
                this.ObjectId = ObjectId;
                this.ObjectName = ObjectName;
                this.FaceEncodings = FaceEncodings;
            }
        }

    }
}
