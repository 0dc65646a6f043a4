-- Session, configuration, users and security, API keys, cluster nodes, messages and other
-- system routines. Arguments are named after the data layer's parameters ("@Name") and are
-- passed positionally; NonQuery calls use CALL (procedures), everything else SELECT * FROM
-- (functions; an INOUT argument comes back as the single result row).

CREATE FUNCTION "Csv_ToIntegers"("@Csv" TEXT) RETURNS SETOF INTEGER
LANGUAGE sql IMMUTABLE AS $$
    SELECT DISTINCT TRIM(V)::INTEGER
      FROM UNNEST(STRING_TO_ARRAY("@Csv", ',')) V
     WHERE TRIM(V) <> '';
$$;

CREATE FUNCTION "Csv_ToStrings"("@Csv" TEXT) RETURNS SETOF TEXT
LANGUAGE sql IMMUTABLE AS $$
    SELECT DISTINCT TRIM(V)
      FROM UNNEST(STRING_TO_ARRAY("@Csv", ',')) V
     WHERE TRIM(V) <> '';
$$;

CREATE PROCEDURE "Session_SetUserName"("@User_Name" TEXT)
LANGUAGE sql AS $$
    SELECT SET_CONFIG('otter.user_name', COALESCE("@User_Name", ''), FALSE);
$$;

CREATE FUNCTION "Session_GetUserName"() RETURNS TEXT
LANGUAGE sql STABLE AS $$
    SELECT NULLIF(CURRENT_SETTING('otter.user_name', TRUE), '');
$$;

CREATE PROCEDURE "HandleError"()
LANGUAGE plpgsql AS $$
BEGIN
    -- Errors propagate to the caller in PostgreSQL; kept for callers of the SQL Server name.
END;
$$;

-- Configuration

CREATE FUNCTION "Configuration_GetConfiguration"() RETURNS SETOF "Configuration"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "Configuration" ORDER BY "Key_Name";
$$;

CREATE FUNCTION "Configuration_GetValue"("@Key_Name" TEXT) RETURNS SETOF "Configuration"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "Configuration" WHERE LOWER("Key_Name") = LOWER("@Key_Name");
$$;

-- A null value removes the key.
CREATE PROCEDURE "Configuration_SetValue"("@Key_Name" TEXT, "@Value_Text" TEXT)
LANGUAGE plpgsql AS $$
BEGIN
    IF "@Value_Text" IS NULL THEN
        DELETE FROM "Configuration" WHERE LOWER("Key_Name") = LOWER("@Key_Name");
        RETURN;
    END IF;
    UPDATE "Configuration" SET "Value_Text" = "@Value_Text" WHERE LOWER("Key_Name") = LOWER("@Key_Name");
    IF NOT FOUND THEN
        INSERT INTO "Configuration" ("Key_Name", "Value_Text") VALUES ("@Key_Name", "@Value_Text");
    END IF;
END;
$$;

CREATE FUNCTION "UserConfiguration_GetUserConfiguration"("@User_Name" TEXT) RETURNS SETOF "UserConfiguration"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "UserConfiguration" WHERE LOWER("User_Name") = LOWER("@User_Name");
$$;

CREATE PROCEDURE "UserConfiguration_SetValue"("@User_Name" TEXT, "@Key_Name" TEXT, "@Value_Text" TEXT)
LANGUAGE plpgsql AS $$
BEGIN
    IF "@Value_Text" IS NULL THEN
        DELETE FROM "UserConfiguration" WHERE LOWER("User_Name") = LOWER("@User_Name") AND "Key_Name" = "@Key_Name";
    ELSE
        UPDATE "UserConfiguration" SET "Value_Text" = "@Value_Text"
         WHERE LOWER("User_Name") = LOWER("@User_Name") AND "Key_Name" = "@Key_Name";
        IF NOT FOUND THEN
            INSERT INTO "UserConfiguration" ("User_Name", "Key_Name", "Value_Text") VALUES ("@User_Name", "@Key_Name", "@Value_Text");
        END IF;
    END IF;
END;
$$;

-- User directories, users and groups

CREATE FUNCTION "UserDirectories_CreateOrUpdateDirectory"("@UserDirectory_Name" TEXT, "@UserDirectory_Configuration" XML, "@Enabled_Indicator" BOOLEAN, INOUT "@UserDirectory_Id" INTEGER)
LANGUAGE plpgsql AS $$
BEGIN
    IF "@UserDirectory_Id" IS NOT NULL THEN
        UPDATE "UserDirectories"
           SET "UserDirectory_Name" = COALESCE("@UserDirectory_Name", "UserDirectory_Name"),
               "UserDirectory_Configuration" = COALESCE("@UserDirectory_Configuration", "UserDirectory_Configuration"),
               "Enabled_Indicator" = COALESCE("@Enabled_Indicator", "Enabled_Indicator")
         WHERE "UserDirectory_Id" = "@UserDirectory_Id";
        IF FOUND THEN
            RETURN;
        END IF;
        INSERT INTO "UserDirectories" ("UserDirectory_Id", "UserDirectory_Name", "UserDirectory_Configuration", "Enabled_Indicator")
        VALUES ("@UserDirectory_Id", "@UserDirectory_Name", "@UserDirectory_Configuration", COALESCE("@Enabled_Indicator", TRUE));
        PERFORM SETVAL(PG_GET_SERIAL_SEQUENCE('"UserDirectories"', 'UserDirectory_Id'), (SELECT MAX("UserDirectory_Id") FROM "UserDirectories"));
    ELSE
        INSERT INTO "UserDirectories" ("UserDirectory_Name", "UserDirectory_Configuration", "Enabled_Indicator")
        VALUES ("@UserDirectory_Name", "@UserDirectory_Configuration", COALESCE("@Enabled_Indicator", TRUE))
        RETURNING "UserDirectory_Id" INTO "@UserDirectory_Id";
    END IF;
END;
$$;

CREATE PROCEDURE "UserDirectories_DeleteDirectory"("@UserDirectory_Id" INTEGER)
LANGUAGE sql AS $$
    DELETE FROM "UserDirectories" WHERE "UserDirectory_Id" = "@UserDirectory_Id";
$$;

CREATE FUNCTION "UserDirectories_GetDirectories"() RETURNS SETOF "UserDirectories"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "UserDirectories" ORDER BY "UserDirectory_Id";
$$;

CREATE PROCEDURE "UserDirectories_SetEnabled"("@UserDirectory_Id" INTEGER, "@Enabled_Indicator" BOOLEAN)
LANGUAGE sql AS $$
    UPDATE "UserDirectories" SET "Enabled_Indicator" = COALESCE("@Enabled_Indicator", FALSE) WHERE "UserDirectory_Id" = "@UserDirectory_Id";
$$;

CREATE PROCEDURE "Users_CreateGroup"("@Group_Name" TEXT)
LANGUAGE sql AS $$
    INSERT INTO "Groups" ("Group_Name")
    SELECT "@Group_Name"
     WHERE NOT EXISTS (SELECT 1 FROM "Groups" WHERE LOWER("Group_Name") = LOWER("@Group_Name"));
$$;

CREATE PROCEDURE "Users_CreateOrUpdateUser"("@User_Name" TEXT, "@Display_Name" TEXT, "@Email_Address" TEXT, "@Groups_Xml" XML)
LANGUAGE plpgsql AS $$
DECLARE
    "@Stored_Name" TEXT;
BEGIN
    UPDATE "Users"
       SET "Display_Name" = "@Display_Name",
           "Email_Address" = "@Email_Address"
     WHERE LOWER("User_Name") = LOWER("@User_Name")
    RETURNING "User_Name" INTO "@Stored_Name";

    IF "@Stored_Name" IS NULL THEN
        INSERT INTO "Users" ("User_Name", "Display_Name", "Email_Address")
        VALUES ("@User_Name", "@Display_Name", "@Email_Address")
        RETURNING "User_Name" INTO "@Stored_Name";
    END IF;

    -- <groups><group>Name</group>...</groups> replaces the user's memberships; null leaves them.
    IF "@Groups_Xml" IS NOT NULL THEN
        DELETE FROM "UserGroups" WHERE "User_Name" = "@Stored_Name";
        INSERT INTO "UserGroups" ("User_Name", "Group_Name")
        SELECT DISTINCT "@Stored_Name", G."Group_Name"
          FROM UNNEST(XPATH('/groups/group/text()', "@Groups_Xml")) X
         INNER JOIN "Groups" G ON LOWER(G."Group_Name") = LOWER(TRIM(X::TEXT));
    END IF;
END;
$$;

CREATE PROCEDURE "Users_DeleteGroup"("@Group_Name" TEXT)
LANGUAGE sql AS $$
    DELETE FROM "Groups" WHERE LOWER("Group_Name") = LOWER("@Group_Name");
$$;

CREATE PROCEDURE "Users_DeleteUser"("@User_Name" TEXT)
LANGUAGE sql AS $$
    DELETE FROM "Users" WHERE LOWER("User_Name") = LOWER("@User_Name");
$$;

CREATE FUNCTION "Users_GetGroups"() RETURNS SETOF "Groups"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "Groups" ORDER BY "Group_Name";
$$;

CREATE FUNCTION "Users_GetUserGroups"("@User_Name" TEXT) RETURNS SETOF "UserGroups"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "UserGroups"
     WHERE "@User_Name" IS NULL OR LOWER("User_Name") = LOWER("@User_Name")
     ORDER BY "User_Name", "Group_Name";
$$;

CREATE FUNCTION "Users_GetUsers"("@User_Name" TEXT) RETURNS SETOF "Users"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "Users"
     WHERE "@User_Name" IS NULL OR LOWER("User_Name") = LOWER("@User_Name")
     ORDER BY "User_Name";
$$;

CREATE FUNCTION "Users_GetUsersInGroup"("@Group_Name" TEXT) RETURNS SETOF "Users"
LANGUAGE sql STABLE AS $$
    SELECT U.*
      FROM "Users" U
     INNER JOIN "UserGroups" UG ON UG."User_Name" = U."User_Name"
     WHERE LOWER(UG."Group_Name") = LOWER("@Group_Name")
     ORDER BY U."User_Name";
$$;

CREATE PROCEDURE "Users_SetPassword"("@User_Name" TEXT, "@Password_Bytes" BYTEA, "@Salt_Bytes" BYTEA)
LANGUAGE plpgsql AS $$
BEGIN
    UPDATE "Users"
       SET "Password_Bytes" = "@Password_Bytes",
           "Salt_Bytes" = "@Salt_Bytes"
     WHERE LOWER("User_Name") = LOWER("@User_Name");
    IF NOT FOUND THEN
        INSERT INTO "Users" ("User_Name", "Display_Name", "Password_Bytes", "Salt_Bytes")
        VALUES ("@User_Name", "@User_Name", "@Password_Bytes", "@Salt_Bytes");
    END IF;
END;
$$;

-- Tasks, roles and privileges (PrincipalType_Code U user / G group; PrivilegeType_Code G grant / D deny)

CREATE FUNCTION "Security_GetTasks"() RETURNS SETOF "Tasks"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "Tasks" ORDER BY "Task_Id";
$$;

CREATE FUNCTION "Security_GetRoles"("@Role_Id" INTEGER)
RETURNS TABLE ("Role_Id" INTEGER, "Role_Name" VARCHAR, "Role_Description" TEXT, "EnvironmentScopable_Indicator" BOOLEAN)
LANGUAGE sql STABLE AS $$
    SELECT R."Role_Id",
           R."Role_Name",
           R."Role_Description",
           COALESCE((SELECT BOOL_OR(T."EnvironmentScopable_Indicator")
                       FROM "RoleTasks" RT
                      INNER JOIN "Tasks" T ON T."Task_Id" = RT."Task_Id"
                      WHERE RT."Role_Id" = R."Role_Id"), FALSE)
      FROM "Roles" R
     WHERE "@Role_Id" IS NULL OR R."Role_Id" = "@Role_Id"
     ORDER BY R."Role_Name";
$$;

CREATE FUNCTION "Security_GetRoleTasks"("@Role_Id" INTEGER) RETURNS SETOF "RoleTasks_Extended"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "RoleTasks_Extended"
     WHERE "@Role_Id" IS NULL OR "Role_Id" = "@Role_Id"
     ORDER BY "Role_Id", "Task_Id";
$$;

CREATE FUNCTION "Security_CreateOrUpdateRole"(INOUT "@Role_Id" INTEGER, "@Role_Name" TEXT, "@Role_Description" TEXT, "@Tasks_Csv" TEXT)
LANGUAGE plpgsql AS $$
BEGIN
    IF "@Role_Id" IS NULL THEN
        SELECT "Role_Id" INTO "@Role_Id" FROM "Roles" WHERE LOWER("Role_Name") = LOWER("@Role_Name");
    END IF;

    IF "@Role_Id" IS NULL THEN
        INSERT INTO "Roles" ("Role_Name", "Role_Description")
        VALUES ("@Role_Name", "@Role_Description")
        RETURNING "Role_Id" INTO "@Role_Id";
    ELSE
        UPDATE "Roles"
           SET "Role_Name" = COALESCE("@Role_Name", "Role_Name"),
               "Role_Description" = "@Role_Description"
         WHERE "Role_Id" = "@Role_Id";
    END IF;

    -- The list holds task ids or task names; null leaves the role's tasks as they are.
    IF "@Tasks_Csv" IS NOT NULL THEN
        DELETE FROM "RoleTasks" WHERE "Role_Id" = "@Role_Id";
        INSERT INTO "RoleTasks" ("Role_Id", "Task_Id")
        SELECT DISTINCT "@Role_Id", T."Task_Id"
          FROM "Csv_ToStrings"("@Tasks_Csv") V
         INNER JOIN "Tasks" T
                 ON (V ~ '^[0-9]+$' AND T."Task_Id" = V::INTEGER)
                 OR LOWER(T."Task_Name") = LOWER(V);
    END IF;
END;
$$;

CREATE PROCEDURE "Security_DeleteRole"("@Role_Id" INTEGER)
LANGUAGE sql AS $$
    DELETE FROM "Roles" WHERE "Role_Id" = "@Role_Id";
$$;

CREATE FUNCTION "Security_GetPrivileges"("@PrincipalType_Code" TEXT) RETURNS SETOF "Privileges_Extended"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "Privileges_Extended"
     WHERE "@PrincipalType_Code" IS NULL OR "PrincipalType_Code" = "@PrincipalType_Code"
     ORDER BY "Principal_Name", "Privilege_Id";
$$;

CREATE FUNCTION "Security_AddPrivilege"(INOUT "@Privilege_Id" INTEGER, "@Principal_Name" TEXT, "@PrincipalType_Code" TEXT, "@Role_Id" INTEGER, "@Environment_Id" INTEGER, "@PrivilegeType_Code" TEXT)
LANGUAGE plpgsql AS $$
BEGIN
    IF "@Privilege_Id" IS NULL THEN
        SELECT "Privilege_Id" INTO "@Privilege_Id"
          FROM "Privileges"
         WHERE LOWER("Principal_Name") = LOWER("@Principal_Name")
           AND "PrincipalType_Code" = "@PrincipalType_Code"
           AND "Role_Id" = "@Role_Id"
           AND "Environment_Id" IS NOT DISTINCT FROM "@Environment_Id"
         LIMIT 1;
    END IF;

    IF "@Privilege_Id" IS NULL THEN
        INSERT INTO "Privileges" ("Principal_Name", "PrincipalType_Code", "Role_Id", "Environment_Id", "PrivilegeType_Code")
        VALUES ("@Principal_Name", "@PrincipalType_Code", "@Role_Id", "@Environment_Id", COALESCE("@PrivilegeType_Code", 'G'))
        RETURNING "Privilege_Id" INTO "@Privilege_Id";
    ELSE
        UPDATE "Privileges"
           SET "Principal_Name" = "@Principal_Name",
               "PrincipalType_Code" = "@PrincipalType_Code",
               "Role_Id" = "@Role_Id",
               "Environment_Id" = "@Environment_Id",
               "PrivilegeType_Code" = COALESCE("@PrivilegeType_Code", 'G')
         WHERE "Privilege_Id" = "@Privilege_Id";
    END IF;
END;
$$;

CREATE PROCEDURE "Security_RemovePrivilege"("@Privilege_Id" INTEGER)
LANGUAGE sql AS $$
    DELETE FROM "Privileges" WHERE "Privilege_Id" = "@Privilege_Id";
$$;

-- API keys

CREATE FUNCTION "ApiKeys_CreateOrUpdateApiKey"("@ApiKey_Text" TEXT, "@ApiKey_Description" TEXT, "@ApiKey_Configuration" XML, INOUT "@ApiKey_Id" INTEGER)
LANGUAGE plpgsql AS $$
BEGIN
    IF "@ApiKey_Id" IS NULL THEN
        INSERT INTO "ApiKeys" ("ApiKey_Text", "ApiKey_Description", "ApiKey_Configuration")
        VALUES ("@ApiKey_Text", "@ApiKey_Description", "@ApiKey_Configuration")
        RETURNING "ApiKey_Id" INTO "@ApiKey_Id";
    ELSE
        UPDATE "ApiKeys"
           SET "ApiKey_Text" = COALESCE("@ApiKey_Text", "ApiKey_Text"),
               "ApiKey_Description" = "@ApiKey_Description",
               "ApiKey_Configuration" = COALESCE("@ApiKey_Configuration", "ApiKey_Configuration")
         WHERE "ApiKey_Id" = "@ApiKey_Id";
    END IF;
END;
$$;

CREATE PROCEDURE "ApiKeys_DeleteApiKey"("@ApiKey_Id" INTEGER)
LANGUAGE sql AS $$
    DELETE FROM "ApiKeys" WHERE "ApiKey_Id" = "@ApiKey_Id";
$$;

CREATE FUNCTION "ApiKeys_GetApiKey"("@ApiKey_Id" INTEGER) RETURNS SETOF "ApiKeys"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "ApiKeys" WHERE "ApiKey_Id" = "@ApiKey_Id";
$$;

CREATE FUNCTION "ApiKeys_GetApiKeyByName"("@ApiKey_Text" TEXT) RETURNS SETOF "ApiKeys"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "ApiKeys" WHERE "ApiKey_Text" = "@ApiKey_Text";
$$;

CREATE FUNCTION "ApiKeys_GetApiKeys"() RETURNS SETOF "ApiKeys"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "ApiKeys" ORDER BY "ApiKey_Id";
$$;

CREATE PROCEDURE "ApiKeys_LogRequest"("@ApiKey_Text" TEXT, "@Request_Date" TIMESTAMPTZ, "@Request_Url" TEXT, "@Request_Method" TEXT, "@Request_Ip_Address" TEXT, "@Response_StatusCode" INTEGER, "@Request_Body" BYTEA, "@Response_Body" BYTEA)
LANGUAGE sql AS $$
    INSERT INTO "ApiKeyAccessLogs" ("ApiKey_Text", "Request_Date", "Request_Url", "Request_Method", "Request_Ip_Address", "Response_StatusCode", "Request_Body", "Response_Body")
    VALUES ("@ApiKey_Text", COALESCE("@Request_Date", NOW()), "@Request_Url", "@Request_Method", "@Request_Ip_Address", COALESCE("@Response_StatusCode", 0), "@Request_Body", "@Response_Body");
$$;

CREATE FUNCTION "ApiKeys_GetAccessLog"("@ApiKeyAccessLog_Id" INTEGER) RETURNS SETOF "ApiKeyAccessLogs"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "ApiKeyAccessLogs" WHERE "ApiKeyAccessLog_Id" = "@ApiKeyAccessLog_Id";
$$;

CREATE FUNCTION "ApiKeys_GetAccessLogs"("@ApiKey_Id" INTEGER, "@Log_Count" INTEGER) RETURNS SETOF "ApiKeyAccessLogs"
LANGUAGE sql STABLE AS $$
    SELECT L.*
      FROM "ApiKeyAccessLogs" L
     WHERE "@ApiKey_Id" IS NULL
        OR L."ApiKey_Text" = (SELECT K."ApiKey_Text" FROM "ApiKeys" K WHERE K."ApiKey_Id" = "@ApiKey_Id")
     ORDER BY L."ApiKeyAccessLog_Id" DESC
     LIMIT "@Log_Count";
$$;

-- Agent connections (ConnectionStatus_Code A active / D disconnected / R rejected)

CREATE FUNCTION "AgentConnections_CreateConnection"("@FromAddress_Text" TEXT, INOUT "@AgentConnection_Id" INTEGER)
LANGUAGE sql AS $$
    INSERT INTO "AgentConnections" ("FromAddress_Text", "Established_Date", "ConnectionStatus_Code")
    VALUES ("@FromAddress_Text", NOW(), 'A')
    RETURNING "AgentConnection_Id";
$$;

CREATE PROCEDURE "AgentConnections_DeactivateAll"()
LANGUAGE sql AS $$
    UPDATE "AgentConnections"
       SET "ConnectionStatus_Code" = 'D',
           "Disconnected_Date" = NOW()
     WHERE "ConnectionStatus_Code" = 'A';
$$;

CREATE PROCEDURE "AgentConnections_DeleteConnection"("@AgentConnection_Id" INTEGER)
LANGUAGE sql AS $$
    DELETE FROM "AgentConnections" WHERE "AgentConnection_Id" = "@AgentConnection_Id";
$$;

CREATE FUNCTION "AgentConnections_GetConnections"("@Max_Count" INTEGER) RETURNS SETOF "AgentConnections"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "AgentConnections" ORDER BY "AgentConnection_Id" DESC LIMIT "@Max_Count";
$$;

CREATE PROCEDURE "AgentConnections_UpdateConnection"("@AgentConnection_Id" INTEGER, "@Disconnected_Date" TIMESTAMPTZ, "@ConnectionStatus_Code" TEXT, "@Details_Text" TEXT)
LANGUAGE sql AS $$
    UPDATE "AgentConnections"
       SET "Disconnected_Date" = COALESCE("@Disconnected_Date", "Disconnected_Date"),
           "ConnectionStatus_Code" = COALESCE("@ConnectionStatus_Code", "ConnectionStatus_Code"),
           "Details_Text" = COALESCE("@Details_Text", "Details_Text")
     WHERE "AgentConnection_Id" = "@AgentConnection_Id";
$$;

-- Cluster nodes (a node is live when it registered within the last 10 minutes) and node messages

CREATE FUNCTION "ClusterNodes_CreateOrUpdate"("@Node_Name" TEXT, "@NodeType_Code" TEXT, "@Node_Configuration" XML, INOUT "@ClusterNode_Id" INTEGER)
LANGUAGE plpgsql AS $$
BEGIN
    UPDATE "ClusterNodes"
       SET "Node_Configuration" = COALESCE("@Node_Configuration", "Node_Configuration"),
           "LastUpdated_Date" = NOW()
     WHERE LOWER("Node_Name") = LOWER("@Node_Name") AND "NodeType_Code" = "@NodeType_Code"
    RETURNING "ClusterNode_Id" INTO "@ClusterNode_Id";

    IF "@ClusterNode_Id" IS NULL THEN
        INSERT INTO "ClusterNodes" ("Node_Name", "NodeType_Code", "Node_Configuration", "LastUpdated_Date")
        VALUES ("@Node_Name", "@NodeType_Code", "@Node_Configuration", NOW())
        RETURNING "ClusterNode_Id" INTO "@ClusterNode_Id";
    END IF;
END;
$$;

CREATE FUNCTION "ClusterNodes_CheckPrimary"("@Node_Name" TEXT, "@NodeType_Code" TEXT, "@FailOver_Minutes" INTEGER, INOUT "@Primary_Indicator" BOOLEAN)
LANGUAGE plpgsql AS $$
DECLARE
    "@Node_Id" INTEGER;
BEGIN
    PERFORM PG_ADVISORY_XACT_LOCK(HASHTEXT('ClusterNodes_CheckPrimary'));

    UPDATE "ClusterNodes" SET "LastUpdated_Date" = NOW()
     WHERE LOWER("Node_Name") = LOWER("@Node_Name") AND "NodeType_Code" = "@NodeType_Code"
    RETURNING "ClusterNode_Id" INTO "@Node_Id";

    IF "@Node_Id" IS NULL THEN
        INSERT INTO "ClusterNodes" ("Node_Name", "NodeType_Code", "LastUpdated_Date")
        VALUES ("@Node_Name", "@NodeType_Code", NOW())
        RETURNING "ClusterNode_Id" INTO "@Node_Id";
    END IF;

    -- Another node stays primary while it has checked in within the fail-over period.
    IF EXISTS (SELECT 1 FROM "ClusterNodes"
                WHERE "NodeType_Code" = "@NodeType_Code"
                  AND "Primary_Indicator"
                  AND "ClusterNode_Id" <> "@Node_Id"
                  AND "LastUpdated_Date" > NOW() - MAKE_INTERVAL(mins => COALESCE("@FailOver_Minutes", 5))) THEN
        UPDATE "ClusterNodes" SET "Primary_Indicator" = FALSE WHERE "ClusterNode_Id" = "@Node_Id";
        "@Primary_Indicator" := FALSE;
    ELSE
        UPDATE "ClusterNodes"
           SET "Primary_Indicator" = ("ClusterNode_Id" = "@Node_Id")
         WHERE "NodeType_Code" = "@NodeType_Code";
        "@Primary_Indicator" := TRUE;
    END IF;
END;
$$;

CREATE PROCEDURE "ClusterNodes_DeleteNode"("@Node_Name" TEXT, "@NodeType_Code" TEXT)
LANGUAGE sql AS $$
    DELETE FROM "ClusterNodes"
     WHERE LOWER("Node_Name") = LOWER("@Node_Name")
       AND ("@NodeType_Code" IS NULL OR "NodeType_Code" = "@NodeType_Code");
$$;

CREATE FUNCTION "ClusterNodes_GetNodes"("@NodeType_Code" TEXT)
RETURNS TABLE ("ClusterNode_Id" INTEGER, "Node_Name" VARCHAR, "NodeType_Code" CHAR(1), "Node_Configuration" TEXT, "LastUpdated_Date" TIMESTAMPTZ,
               "Live_Indicator" BOOLEAN, "Primary_Indicator" BOOLEAN, "MessengerEndpointAddress_Text" VARCHAR)
LANGUAGE sql STABLE AS $$
    SELECT N."ClusterNode_Id", N."Node_Name", N."NodeType_Code", N."Node_Configuration"::TEXT, N."LastUpdated_Date",
           N."LastUpdated_Date" > NOW() - INTERVAL '10 minutes', N."Primary_Indicator", N."MessengerEndpointAddress_Text"
      FROM "ClusterNodes" N
     WHERE "@NodeType_Code" IS NULL OR N."NodeType_Code" = "@NodeType_Code"
     ORDER BY N."Node_Name";
$$;

CREATE PROCEDURE "ClusterNodes_ReassignStaleJobs"()
LANGUAGE sql AS $$
    UPDATE "Executions" X
       SET "ClusterNode_Id" = NULL
      FROM "ClusterNodes" N
     WHERE N."ClusterNode_Id" = X."ClusterNode_Id"
       AND X."ExecutionRunState_Code" = 'P'
       AND N."LastUpdated_Date" <= NOW() - INTERVAL '10 minutes';
$$;

CREATE FUNCTION "NodeMessages_CreateMessage"("@Source_ClusterNode_Id" INTEGER, "@Target_ClusterNode_Id" INTEGER, "@Message_Bytes" BYTEA, "@ResponseTo_NodeMessage_Id" INTEGER, "@ResponseExpected_Indicator" BOOLEAN, INOUT "@NodeMessage_Id" INTEGER)
LANGUAGE sql AS $$
    INSERT INTO "NodeMessages" ("Source_ClusterNode_Id", "Target_ClusterNode_Id", "Message_Bytes", "ResponseTo_NodeMessage_Id", "ResponseExpected_Indicator", "Created_Date")
    VALUES ("@Source_ClusterNode_Id", "@Target_ClusterNode_Id", "@Message_Bytes", "@ResponseTo_NodeMessage_Id", COALESCE("@ResponseExpected_Indicator", FALSE), NOW())
    RETURNING "NodeMessage_Id";
$$;

-- Sends the message to every other live node (of the given type) and returns one row per copy.
CREATE FUNCTION "NodeMessages_BroadcastMessage"("@Source_ClusterNode_Id" INTEGER, "@Message_Bytes" BYTEA, "@ResponseExpected_Indicator" BOOLEAN, "@NodeType_Code" TEXT)
RETURNS SETOF "NodeMessages"
LANGUAGE sql AS $$
    INSERT INTO "NodeMessages" ("Source_ClusterNode_Id", "Target_ClusterNode_Id", "Message_Bytes", "ResponseExpected_Indicator", "Created_Date")
    SELECT "@Source_ClusterNode_Id", N."ClusterNode_Id", "@Message_Bytes", COALESCE("@ResponseExpected_Indicator", FALSE), NOW()
      FROM "ClusterNodes" N
     WHERE N."ClusterNode_Id" <> "@Source_ClusterNode_Id"
       AND N."LastUpdated_Date" > NOW() - INTERVAL '10 minutes'
       AND ("@NodeType_Code" IS NULL OR N."NodeType_Code" = "@NodeType_Code")
    RETURNING *;
$$;

-- Returns the node's unprocessed messages and marks them processed; processed messages older than
-- a day are removed.
CREATE FUNCTION "NodeMessages_GetMessagesForNode"("@Target_ClusterNode_Id" INTEGER) RETURNS SETOF "NodeMessages"
LANGUAGE plpgsql AS $$
BEGIN
    DELETE FROM "NodeMessages" WHERE "Processed_Indicator" AND "Created_Date" < NOW() - INTERVAL '1 day';
    RETURN QUERY
    UPDATE "NodeMessages" M
       SET "Processed_Indicator" = TRUE
     WHERE M."Target_ClusterNode_Id" = "@Target_ClusterNode_Id"
       AND NOT M."Processed_Indicator"
    RETURNING M.*;
END;
$$;

-- Notifications and the diagnostics log

CREATE PROCEDURE "Notifications_AddNotification"("@Subject_Text" TEXT, "@Body_Text" TEXT)
LANGUAGE sql AS $$
    INSERT INTO "Notifications" ("Subject_Text", "Body_Text", "Created_Date") VALUES ("@Subject_Text", "@Body_Text", NOW());
$$;

CREATE PROCEDURE "Notifications_DeleteNotification"("@Notification_Id" INTEGER)
LANGUAGE sql AS $$
    DELETE FROM "Notifications" WHERE "Notification_Id" = "@Notification_Id";
$$;

CREATE FUNCTION "Notifications_GetNotification"("@Notification_Id" INTEGER) RETURNS SETOF "Notifications"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "Notifications" WHERE "Notification_Id" = "@Notification_Id";
$$;

-- Y (or null) lists read and unread notifications; N only the unread ones, as the navigation
-- bar's badge asks.
CREATE FUNCTION "Notifications_GetNotifications"("@Row_Count" INTEGER, "@IncludeUnread_Indicator" BOOLEAN) RETURNS SETOF "Notifications"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "Notifications"
     WHERE COALESCE("@IncludeUnread_Indicator", TRUE) OR NOT "Read_Indicator"
     ORDER BY "Notification_Id" DESC
     LIMIT "@Row_Count";
$$;

CREATE PROCEDURE "Notifications_PurgeOldNotifications"("@Max_Count" INTEGER)
LANGUAGE sql AS $$
    DELETE FROM "Notifications"
     WHERE "Notification_Id" NOT IN (SELECT "Notification_Id" FROM "Notifications" ORDER BY "Notification_Id" DESC LIMIT GREATEST("@Max_Count", 0));
$$;

CREATE PROCEDURE "Notifications_SetReadIndicator"("@Notification_Id" INTEGER, "@Read_Indicator" BOOLEAN)
LANGUAGE sql AS $$
    UPDATE "Notifications" SET "Read_Indicator" = COALESCE("@Read_Indicator", TRUE)
     WHERE "@Notification_Id" IS NULL OR "Notification_Id" = "@Notification_Id";
$$;

CREATE PROCEDURE "LogMessages_AddMessage"("@Message_Text" TEXT, "@Message_Level" INTEGER, "@Category_Name" TEXT, "@Details_Bytes" BYTEA, "@ShowNotification_Indicator" BOOLEAN, "@Job_Id" INTEGER, "@Server_Id" INTEGER, "@Environment_Id" INTEGER)
LANGUAGE sql AS $$
    INSERT INTO "LogMessages" ("Logged_Date", "Message_Level", "Message_Text", "Category_Name", "Details_Bytes", "ShowNotification_Indicator", "Job_Id", "Server_Id", "Environment_Id")
    VALUES (NOW(), COALESCE("@Message_Level", 0), COALESCE("@Message_Text", ''), LEFT("@Category_Name", 30), "@Details_Bytes", COALESCE("@ShowNotification_Indicator", FALSE),
            (SELECT "Job_Id" FROM "Jobs" WHERE "Job_Id" = "@Job_Id"),
            (SELECT "Server_Id" FROM "Servers" WHERE "Server_Id" = "@Server_Id"),
            (SELECT "Environment_Id" FROM "Environments" WHERE "Environment_Id" = "@Environment_Id"));
$$;

-- With an id, deletes that message; otherwise deletes the category's messages, or all of them.
CREATE PROCEDURE "LogMessages_DeleteMessages"("@LogMessage_Id" INTEGER, "@Category_Name" TEXT)
LANGUAGE sql AS $$
    DELETE FROM "LogMessages"
     WHERE ("@LogMessage_Id" IS NULL OR "LogMessage_Id" = "@LogMessage_Id")
       AND ("@Category_Name" IS NULL OR "Category_Name" = "@Category_Name");
$$;

CREATE FUNCTION "LogMessages_GetCategories"() RETURNS TABLE ("Category_Name" VARCHAR)
LANGUAGE sql STABLE AS $$
    SELECT DISTINCT M."Category_Name" FROM "LogMessages" M WHERE M."Category_Name" IS NOT NULL ORDER BY 1;
$$;

CREATE FUNCTION "LogMessages_GetMessage"("@LogMessage_Id" INTEGER) RETURNS SETOF "LogMessages_Extended"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "LogMessages_Extended" WHERE "LogMessage_Id" = "@LogMessage_Id";
$$;

CREATE FUNCTION "LogMessages_GetMessages"("@Row_Count" INTEGER, "@Message_Level" INTEGER, "@Category_Name" TEXT, "@Job_Id" INTEGER, "@Server_Id" INTEGER, "@Environment_Id" INTEGER)
RETURNS SETOF "LogMessages_Extended"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "LogMessages_Extended"
     WHERE ("@Message_Level" IS NULL OR "Message_Level" >= "@Message_Level")
       AND ("@Category_Name" IS NULL OR "Category_Name" = "@Category_Name")
       AND ("@Job_Id" IS NULL OR "Job_Id" = "@Job_Id")
       AND ("@Server_Id" IS NULL OR "Server_Id" = "@Server_Id")
       AND ("@Environment_Id" IS NULL OR "Environment_Id" = "@Environment_Id")
     ORDER BY "LogMessage_Id" DESC
     LIMIT "@Row_Count";
$$;

CREATE PROCEDURE "LogMessages_PurgeOldMessages"("@Max_Count" INTEGER)
LANGUAGE sql AS $$
    DELETE FROM "LogMessages"
     WHERE "LogMessage_Id" NOT IN (SELECT "LogMessage_Id" FROM "LogMessages" ORDER BY "LogMessage_Id" DESC LIMIT GREATEST("@Max_Count", 0));
$$;

-- Temporary files

CREATE PROCEDURE "TemporaryFiles_WriteFile"("@File_Name" TEXT, "@Content_Bytes" BYTEA)
LANGUAGE sql AS $$
    INSERT INTO "TemporaryFiles" ("File_Name", "Content_Bytes", "ModifiedOn_Date", "ModifiedBy_User_Name")
    VALUES ("@File_Name", "@Content_Bytes", NOW(), "Session_GetUserName"())
    ON CONFLICT ("File_Name") DO UPDATE
       SET "Content_Bytes" = EXCLUDED."Content_Bytes",
           "ModifiedOn_Date" = EXCLUDED."ModifiedOn_Date",
           "ModifiedBy_User_Name" = EXCLUDED."ModifiedBy_User_Name";
$$;

CREATE PROCEDURE "TemporaryFiles_DeleteFile"("@File_Name" TEXT)
LANGUAGE sql AS $$
    DELETE FROM "TemporaryFiles" WHERE "File_Name" = "@File_Name";
$$;

CREATE FUNCTION "TemporaryFiles_GetFiles"("@File_Name" TEXT) RETURNS SETOF "TemporaryFiles"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "TemporaryFiles"
     WHERE "@File_Name" IS NULL OR "File_Name" = "@File_Name"
     ORDER BY "File_Name";
$$;

-- Database maintenance (the SQL Server names, answered from PostgreSQL's catalog)

CREATE FUNCTION "CheckSqlServerDbo"(INOUT "@IsOwner_Indicator" BOOLEAN)
LANGUAGE sql STABLE AS $$
    SELECT PG_GET_USERBYID(D.datdba) = CURRENT_USER
        OR (SELECT R.rolsuper FROM pg_roles R WHERE R.rolname = CURRENT_USER)
      FROM pg_database D
     WHERE D.datname = CURRENT_DATABASE();
$$;

CREATE FUNCTION "Database_GetInfo"()
RETURNS TABLE ("Database_Name" TEXT, "Collation_Name" TEXT, "ServerVersion_Text" TEXT, "RecoveryModel" INTEGER, "RecoveryModelDesc_Text" TEXT,
               "IsAutoUpdateStatsOn" INTEGER, "IsReadCommittedSnapshotOn" INTEGER)
LANGUAGE sql STABLE AS $$
    SELECT D.datname::TEXT, D.datcollate::TEXT, VERSION(), NULL::INTEGER, NULL::TEXT,
           CASE WHEN CURRENT_SETTING('autovacuum') = 'on' THEN 1 ELSE 0 END, 1
      FROM pg_database D
     WHERE D.datname = CURRENT_DATABASE();
$$;

CREATE PROCEDURE "Database_UpdateStats"()
LANGUAGE sql AS $$
    ANALYZE;
$$;

CREATE FUNCTION "System_GetIndexStatistics"()
RETURNS TABLE ("Table_Name" TEXT, "Index_Name" TEXT, "Index_Id" INTEGER, "Index_Type" TEXT, "AverageFragmentation_Percent" INTEGER,
               "AveragePageSpaceUsed_Percent" INTEGER, "Page_Count" BIGINT, "Record_Count" BIGINT)
LANGUAGE sql STABLE AS $$
    SELECT S.relname::TEXT, S.indexrelname::TEXT, S.indexrelid::INTEGER, AM.amname::TEXT, NULL::INTEGER, NULL::INTEGER,
           C.relpages::BIGINT, C.reltuples::BIGINT
      FROM pg_stat_user_indexes S
     INNER JOIN pg_class C ON C.oid = S.indexrelid
     INNER JOIN pg_am AM ON AM.oid = C.relam
     ORDER BY S.relname, S.indexrelname;
$$;
