-- The configuration database of the plug-in: the models folder of each object, its reference
-- pictures, and the registration of the object whose records hold them.
CREATE TABLE Objects (ObjectName TEXT PRIMARY KEY, TableName TEXT NOT NULL);

CREATE TABLE Objects_Images_Recognition_Settings (ObjectName TEXT PRIMARY KEY, Models TEXT NOT NULL);

CREATE TABLE Objects_Images_Recognition (
    ImageId INTEGER PRIMARY KEY,
    ObjectId TEXT NOT NULL,
    ObjectName TEXT NOT NULL,
    Path TEXT NOT NULL,
    FaceEncodings TEXT,
    LastError TEXT
);

INSERT INTO Objects (ObjectName, TableName) VALUES ('sysObjectImagesRecognition', 'Objects_Images_Recognition');
