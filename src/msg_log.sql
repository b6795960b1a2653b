-- The message log that EntryPoint.insertMsgLog writes (type: 1 application, 2 system, 0 unknown, -1 unreadable).
CREATE TABLE IF NOT EXISTS msg_log (
    id        serial PRIMARY KEY,
    log_time  timestamp NOT NULL,
    tag_id    varchar(256),
    from_info varchar(256),
    to_info   varchar(256),
    message   text,
    msg_type  integer NOT NULL
);
