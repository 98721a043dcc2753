-- SendO が読む表 (SendOBE の SQL が使う列だけ)
CREATE TABLE IF NOT EXISTS MST_EMPLOYEE (
    EMPLOYEE_ID   integer PRIMARY KEY,
    EMPLOYEE_NAME text,
    MAIL          text,
    STATUS        integer NOT NULL DEFAULT 1,
    O_MAIL_SEND   integer NOT NULL DEFAULT 0,
    DELETE_FLAG   integer NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS MST_GROUP_E (
    GROUP_ID    integer PRIMARY KEY,
    GROUP_SHOW  text,
    DELETE_FLAG integer NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS MST_HOTEL_E (
    HOTEL_ID    integer PRIMARY KEY,
    HOTEL_NAME  text,
    SHOP_ID     integer,
    GROUP_ID    integer,
    DELETE_FLAG integer NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS MST_EQUIPMENT_E (
    EQUIPMENT_ID   integer PRIMARY KEY,
    EQUIPMENT_TYPE integer,
    MAKER          text,
    MODEL_NUMBER   text,
    DELETE_FLAG    integer NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS TBL_HOTEL_HISTORY_O (
    HOTEL_HISTORY_O_ID integer PRIMARY KEY,
    HOTEL_ID           integer NOT NULL,
    O_DATE             timestamp NOT NULL,
    O_CHARGE           integer,
    O_OBJECT_CODE      integer,
    O_RESPONSE_CLASS   integer,
    O_COLLECT_RANK     integer,
    O_PROPOSAL_CODE    integer,
    O_COMPANION1       integer NOT NULL DEFAULT 0,
    O_COMPANION2       integer NOT NULL DEFAULT 0,
    O_OPPOSITE         text,
    O_METHOD           integer,
    O_HUB_USE          integer,
    O_HUB_PLAN         integer,
    O_MEMO1            text,
    O_MEMO2            text,
    O_MEMO3            text,
    O_MEMO4            text,
    DELETE_FLAG        integer NOT NULL DEFAULT 0
);
