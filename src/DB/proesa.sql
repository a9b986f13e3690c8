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

-- The columns of the OnEstablished frame VelreRaAvaya hands it; "Context" holds the context JSON.
ALTER TABLE proesa
    ADD COLUMN IF NOT EXISTS "type"           text,
    ADD COLUMN IF NOT EXISTS "CallID"         text,
    ADD COLUMN IF NOT EXISTS "CalledDeviceId" text,
    ADD COLUMN IF NOT EXISTS "CallState"      text,
    ADD COLUMN IF NOT EXISTS "UCID"           text,
    ADD COLUMN IF NOT EXISTS "ANI"            text,
    ADD COLUMN IF NOT EXISTS "DisplayInfo"    text,
    ADD COLUMN IF NOT EXISTS "UUI"            text,
    ADD COLUMN IF NOT EXISTS "Context"        text;
