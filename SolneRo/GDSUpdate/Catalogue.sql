-- The tables of the SolneRo catalogue that GDSUpdate reads (BriderexCE.sdf).
CREATE TABLE Media (
    ID int NOT NULL PRIMARY KEY,
    Name nvarchar(255) NOT NULL,
    MediaType nvarchar(50) NOT NULL,
    SubLocation nvarchar(255) NOT NULL,
    DateCaught datetime NOT NULL
);

CREATE TABLE Thumbnail (
    ID int NOT NULL PRIMARY KEY,
    Image image
);

CREATE TABLE Node (
    ID int NOT NULL PRIMARY KEY,
    Name nvarchar(255),
    Comments ntext,
    Created datetime NOT NULL,
    Modified datetime NOT NULL,
    Accessed datetime NOT NULL,
    Size bigint NOT NULL,
    IsFolder bit NOT NULL,
    MediaID int REFERENCES Media (ID),
    ThumbnailID int REFERENCES Thumbnail (ID)
);
