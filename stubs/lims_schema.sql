-- Stand-in for the LIMS tables that PelteVio reads, with only the columns its SQL names.
-- Run as the role lims_sys, so the tables land in the schema lims_sys.
CREATE TABLE IF NOT EXISTS Phrase_Entry (
    Phrase_Name text,
    phrase_description text
);

CREATE TABLE IF NOT EXISTS address (
    ADDRESS_TABLE_NAME text,
    ADDRESS_TYPE text,
    ADDRESS_ITEM_ID text,
    PHONE text,
    EMAIL text,
    ADDRESS_LINE_1 text,
    ADDRESS_LINE_2 text,
    ADDRESS_LINE_4 text
);

CREATE TABLE IF NOT EXISTS sdg (
    External_Reference text,
    status text
);

CREATE TABLE IF NOT EXISTS U_Test_Template_Ex (
    U_Test_Template_Ex_Id text
);

CREATE TABLE IF NOT EXISTS U_Test_Template_Ex_User (
    U_Test_Template_Ex_Id text,
    U_Aliq_Workflow integer
);

CREATE TABLE IF NOT EXISTS WORKFLOW (
    Workflow_Id integer,
    name text
);
