-- Schema of the template database, DocumentAnalyzer.accdb, that the build makes with sqlite3.
CREATE TABLE run_information (
    run_id INTEGER PRIMARY KEY,
    run_name TEXT,
    run_description TEXT,
    run_started DATETIME,
    run_completed DATETIME,
    run_time TEXT,
    root_path TEXT,
    folder_count INTEGER,
    document_count INTEGER,
    total_size DOUBLE,
    no_of_duplicates INTEGER,
    size_of_duplicates DOUBLE,
    run_status TEXT
);

CREATE TABLE object_information (
    run_id INTEGER,
    object_id INTEGER,
    type TEXT,
    path TEXT,
    folder TEXT,
    name TEXT,
    creation_time DATETIME,
    extension TEXT,
    last_access_time DATETIME,
    last_write_time DATETIME,
    file_size DOUBLE,
    status TEXT,
    md5_file_hash TEXT,
    duplicate_of INTEGER,
    comments TEXT
);
