CREATE TABLE mcbinaryfile ([idkey] uniqueidentifier PRIMARY KEY, [linkkey] uniqueidentifier, [filename] char(60), [file] image);
