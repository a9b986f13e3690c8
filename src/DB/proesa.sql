-- Table that BeldevelDB.UpdateSessionDB upserts each call's data into, keyed on "Call_ID".
-- Data columns are the keys of the JSON objects it is handed; ECM_BODY_VALUE is the one the code reads.
CREATE TABLE IF NOT EXISTS proesa (
    "Call_ID"        text UNIQUE,
    "Date"           text,
    "Time"           time,
    "DateHour"       timestamptz,
    "CTI"            text,
    PROESA_SCRIPT    text,
    "ECM_BODY_VALUE" text
);
