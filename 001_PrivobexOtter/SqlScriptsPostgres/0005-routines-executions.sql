-- Jobs, executions and their logs, exclusive locks, rafts, credentials and secure resources.
-- Codes: ExecutionRunState P pending / X executing / C completed; ExecutionStatus S normal /
-- W warning / E error; JobState P pending / R running / C completed / F faulted / D disabled.

-- Jobs

CREATE FUNCTION "Jobs_CreateRecurringJob"("@Job_Name" TEXT, "@Job_Configuration" XML, INOUT "@Job_Id" INTEGER)
LANGUAGE sql AS $$
    INSERT INTO "Jobs" ("Job_Name", "Job_Configuration", "JobState_Code", "Recurring_Indicator")
    VALUES ("@Job_Name", "@Job_Configuration", 'P', TRUE)
    RETURNING "Job_Id";
$$;

-- Creates the job and its pending execution, and returns the execution's id.
CREATE FUNCTION "Jobs_CreateNonRecurringJob"("@Job_Name" TEXT, "@Job_Configuration" XML, "@TriggeredByTemplate_Name" TEXT, "@Start_Date" TIMESTAMPTZ,
                                             "@CreatedBy_User_Name" TEXT, INOUT "@Execution_Id" INTEGER)
LANGUAGE plpgsql AS $$
DECLARE
    "@Job_Id" INTEGER;
BEGIN
    INSERT INTO "Jobs" ("Job_Name", "Job_Configuration", "JobState_Code", "Recurring_Indicator", "TriggeredBy_Template_Name")
    VALUES ("@Job_Name", "@Job_Configuration", 'P', FALSE, "@TriggeredByTemplate_Name")
    RETURNING "Job_Id" INTO "@Job_Id";

    INSERT INTO "Executions" ("ExecutionType_Code", "ExecutionType_Name", "Start_Date", "ExecutionRunState_Code", "Job_Id", "CreatedBy_User_Name")
    VALUES ('J', LEFT("@Job_Name", 50), COALESCE("@Start_Date", NOW()), 'P', "@Job_Id", COALESCE("@CreatedBy_User_Name", "Session_GetUserName"()))
    RETURNING "Execution_Id" INTO "@Execution_Id";
END;
$$;

CREATE PROCEDURE "Jobs_DeleteJob"("@Job_Id" INTEGER)
LANGUAGE sql AS $$
    DELETE FROM "Jobs" WHERE "Job_Id" = "@Job_Id";
$$;

CREATE FUNCTION "Jobs_GetJob"("@Job_Id" INTEGER) RETURNS SETOF "Jobs_Extended"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "Jobs_Extended" WHERE "Job_Id" = "@Job_Id";
$$;

CREATE FUNCTION "Jobs_GetJobs"("@JobState_Code" TEXT, "@Job_Count" INTEGER, "@JobState_CodesCsv" TEXT) RETURNS SETOF "Jobs_Extended"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "Jobs_Extended"
     WHERE ("@JobState_Code" IS NULL OR "JobState_Code" = "@JobState_Code")
       AND ("@JobState_CodesCsv" IS NULL OR "JobState_Code" IN (SELECT "Csv_ToStrings"("@JobState_CodesCsv")))
     ORDER BY "Job_Id" DESC
     LIMIT "@Job_Count";
$$;

-- Executions of jobs, newest first.
CREATE FUNCTION "Jobs_GetJobHistory"("@Execution_Count" INTEGER, "@Server_Id" INTEGER, "@ExecutionStatus_Code" TEXT) RETURNS SETOF "Executions_Extended"
LANGUAGE sql STABLE AS $$
    SELECT X.*
      FROM "Executions_Extended" X
     WHERE X."Job_Id" IS NOT NULL
       AND ("@ExecutionStatus_Code" IS NULL OR X."ExecutionStatus_Code" = "@ExecutionStatus_Code")
       AND ("@Server_Id" IS NULL
            OR X."Server_Id" = "@Server_Id"
            OR EXISTS (SELECT 1 FROM "JobServerExecutions" JSE WHERE JSE."Execution_Id" = X."Execution_Id" AND JSE."Server_Id" = "@Server_Id"))
     ORDER BY X."Execution_Id" DESC
     LIMIT "@Execution_Count";
$$;

-- The latest job started from each job template.
CREATE FUNCTION "Jobs_GetJobHistoryForTemplates"() RETURNS SETOF "Jobs_Extended"
LANGUAGE sql STABLE AS $$
    SELECT DISTINCT ON (LOWER("TriggeredBy_Template_Name")) *
      FROM "Jobs_Extended"
     WHERE "TriggeredBy_Template_Name" IS NOT NULL
     ORDER BY LOWER("TriggeredBy_Template_Name"), "Job_Id" DESC;
$$;

CREATE PROCEDURE "Jobs_UpdateRecurringJobConfiguration"("@Job_Id" INTEGER, "@Job_Name" TEXT, "@Job_Configuration" XML, "@Disabled_Indicator" BOOLEAN)
LANGUAGE sql AS $$
    UPDATE "Jobs"
       SET "Job_Name" = COALESCE("@Job_Name", "Job_Name"),
           "Job_Configuration" = COALESCE("@Job_Configuration", "Job_Configuration"),
           "JobState_Code" = CASE
                                 WHEN "@Disabled_Indicator" THEN 'D'
                                 WHEN NOT "@Disabled_Indicator" AND "JobState_Code" = 'D' THEN 'P'
                                 ELSE "JobState_Code"
                             END
     WHERE "Job_Id" = "@Job_Id";
$$;

CREATE PROCEDURE "Executions_UpdateJobState"("@Job_Id" INTEGER, "@JobState_Code" TEXT, "@LastRun_Date" TIMESTAMPTZ)
LANGUAGE sql AS $$
    UPDATE "Jobs"
       SET "JobState_Code" = COALESCE("@JobState_Code", "JobState_Code"),
           "LastRun_Date" = COALESCE("@LastRun_Date", "LastRun_Date")
     WHERE "Job_Id" = "@Job_Id";
$$;

-- Executions

-- With AssignClusterNode_Indicator, the execution is given to the current primary service node.
CREATE FUNCTION "Executions_CreateExecution"("@ExecutionType_Code" TEXT, "@Start_Date" TIMESTAMPTZ, "@ExecutionRunState_Code" TEXT, "@ExecutionType_Name" TEXT,
                                             "@Execution_Configuration" XML, "@Job_Id" INTEGER, "@Server_Id" INTEGER, "@AssignClusterNode_Indicator" BOOLEAN,
                                             "@CreatedBy_User_Name" TEXT, INOUT "@Execution_Id" INTEGER)
LANGUAGE sql AS $$
    INSERT INTO "Executions" ("ExecutionType_Code", "Start_Date", "ExecutionRunState_Code", "ExecutionType_Name", "Execution_Configuration", "Job_Id", "Server_Id",
                              "ClusterNode_Id", "CreatedBy_User_Name")
    VALUES ("@ExecutionType_Code", COALESCE("@Start_Date", NOW()), COALESCE("@ExecutionRunState_Code", 'P'), "@ExecutionType_Name", "@Execution_Configuration",
            "@Job_Id", "@Server_Id",
            CASE WHEN "@AssignClusterNode_Indicator" THEN
                (SELECT N."ClusterNode_Id" FROM "ClusterNodes" N
                  WHERE N."NodeType_Code" = 'S' AND N."Primary_Indicator" AND N."LastUpdated_Date" > NOW() - INTERVAL '10 minutes'
                  LIMIT 1)
            END,
            COALESCE("@CreatedBy_User_Name", "Session_GetUserName"()))
    RETURNING "Execution_Id";
$$;

CREATE PROCEDURE "Executions_AddJobServers"("@Execution_Id" INTEGER, "@ServerId_Csv" TEXT)
LANGUAGE sql AS $$
    INSERT INTO "JobServerExecutions" ("Execution_Id", "Server_Id")
    SELECT "@Execution_Id", S."Server_Id"
      FROM "Servers" S
     WHERE S."Server_Id" IN (SELECT "Csv_ToIntegers"("@ServerId_Csv"))
    ON CONFLICT DO NOTHING;
$$;

CREATE PROCEDURE "Executions_BeginExecution"("@Execution_Id" INTEGER)
LANGUAGE sql AS $$
    UPDATE "Executions"
       SET "ExecutionRunState_Code" = 'X',
           "Start_Date" = NOW()
     WHERE "Execution_Id" = "@Execution_Id";
$$;

-- A pending execution is completed at once; an executing one is flagged for the dispatcher to cancel.
CREATE PROCEDURE "Executions_CancelExecution"("@Execution_Id" INTEGER, "@CanceledBy_User_Name" TEXT)
LANGUAGE sql AS $$
    UPDATE "Executions"
       SET "CanceledOn_Date" = NOW(),
           "CanceledBy_User_Name" = COALESCE("@CanceledBy_User_Name", "Session_GetUserName"()),
           "ExecutionRunState_Code" = CASE WHEN "ExecutionRunState_Code" = 'P' THEN 'C' ELSE "ExecutionRunState_Code" END,
           "ExecutionStatus_Code" = CASE WHEN "ExecutionRunState_Code" = 'P' THEN 'E' ELSE "ExecutionStatus_Code" END,
           "End_Date" = CASE WHEN "ExecutionRunState_Code" = 'P' THEN NOW() ELSE "End_Date" END
     WHERE "Execution_Id" = "@Execution_Id"
       AND "ExecutionRunState_Code" <> 'C';
$$;

CREATE PROCEDURE "Executions_CompleteExecution"("@Execution_Id" INTEGER, "@End_Date" TIMESTAMPTZ, "@ExecutionStatus_Code" TEXT)
LANGUAGE sql AS $$
    UPDATE "Executions"
       SET "ExecutionRunState_Code" = 'C',
           "End_Date" = COALESCE("@End_Date", NOW()),
           "ExecutionStatus_Code" = COALESCE("@ExecutionStatus_Code", "ExecutionStatus_Code", 'S')
     WHERE "Execution_Id" = "@Execution_Id";
$$;

CREATE PROCEDURE "Executions_DeleteExecution"("@Execution_Id" INTEGER)
LANGUAGE sql AS $$
    DELETE FROM "Executions" WHERE "Execution_Id" = "@Execution_Id";
$$;

CREATE FUNCTION "Executions_GetExecution"("@Execution_Id" INTEGER) RETURNS SETOF "Executions_Extended"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "Executions_Extended" WHERE "Execution_Id" = "@Execution_Id";
$$;

CREATE FUNCTION "Executions_GetExecutions"("@Execution_Count" INTEGER, "@ExecutionRunState_Code" TEXT, "@ExecutionStatus_Code" TEXT, "@ExecutionType_Code" TEXT)
RETURNS SETOF "Executions_Extended"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "Executions_Extended"
     WHERE ("@ExecutionRunState_Code" IS NULL OR "ExecutionRunState_Code" = "@ExecutionRunState_Code")
       AND ("@ExecutionStatus_Code" IS NULL OR "ExecutionStatus_Code" = "@ExecutionStatus_Code")
       AND ("@ExecutionType_Code" IS NULL OR "ExecutionType_Code" = "@ExecutionType_Code")
     ORDER BY "Execution_Id" DESC
     LIMIT "@Execution_Count";
$$;

CREATE FUNCTION "Executions_GetExecutionsForServer"("@Server_Id" INTEGER, "@Execution_Count" INTEGER, "@ExecutionRunState_Code" TEXT, "@ExecutionStatus_Code" TEXT, "@ExecutionType_Code" TEXT)
RETURNS SETOF "Executions_Extended"
LANGUAGE sql STABLE AS $$
    SELECT X.*
      FROM "Executions_Extended" X
     WHERE (X."Server_Id" = "@Server_Id"
            OR EXISTS (SELECT 1 FROM "JobServerExecutions" JSE WHERE JSE."Execution_Id" = X."Execution_Id" AND JSE."Server_Id" = "@Server_Id"))
       AND ("@ExecutionRunState_Code" IS NULL OR X."ExecutionRunState_Code" = "@ExecutionRunState_Code")
       AND ("@ExecutionStatus_Code" IS NULL OR X."ExecutionStatus_Code" = "@ExecutionStatus_Code")
       AND ("@ExecutionType_Code" IS NULL OR X."ExecutionType_Code" = "@ExecutionType_Code")
     ORDER BY X."Execution_Id" DESC
     LIMIT "@Execution_Count";
$$;

-- Pending executions that are due, and executing ones with a cancel request. Given a cluster node,
-- unassigned due executions are first claimed by it and only that node's executions are returned.
CREATE FUNCTION "Executions_GetExecutionsToExecuteOrCancel"("@ClusterNode_Id" INTEGER) RETURNS SETOF "Executions_Extended"
LANGUAGE plpgsql AS $$
BEGIN
    IF "@ClusterNode_Id" IS NOT NULL THEN
        UPDATE "Executions"
           SET "ClusterNode_Id" = "@ClusterNode_Id"
         WHERE "Execution_Id" IN (SELECT X."Execution_Id"
                                    FROM "Executions" X
                                   WHERE X."ExecutionRunState_Code" = 'P'
                                     AND X."ClusterNode_Id" IS NULL
                                     AND X."Start_Date" <= NOW()
                                     FOR UPDATE SKIP LOCKED);
    END IF;

    RETURN QUERY
    SELECT X.*
      FROM "Executions_Extended" X
     WHERE ((X."ExecutionRunState_Code" = 'P' AND X."CanceledOn_Date" IS NULL AND X."Start_Date" <= NOW())
            OR (X."ExecutionRunState_Code" = 'X' AND X."CanceledOn_Date" IS NOT NULL))
       AND ("@ClusterNode_Id" IS NULL OR X."ClusterNode_Id" = "@ClusterNode_Id")
     ORDER BY X."Execution_Id";
END;
$$;

-- At service start nothing is executing yet: interrupted executions are completed with an error,
-- their running jobs marked faulted (recurring ones pending again, to keep their schedule), and
-- their exclusive locks released.
CREATE PROCEDURE "Executions_ServiceStartCleanup"()
LANGUAGE plpgsql AS $$
BEGIN
    UPDATE "Jobs"
       SET "JobState_Code" = CASE WHEN "Recurring_Indicator" THEN 'P' ELSE 'F' END
     WHERE "JobState_Code" = 'R';

    UPDATE "Executions"
       SET "ExecutionRunState_Code" = 'C',
           "ExecutionStatus_Code" = 'E',
           "End_Date" = NOW()
     WHERE "ExecutionRunState_Code" = 'X';

    DELETE FROM "ExclusiveLocks";
    UPDATE "ScopedExecutionLogs" SET "End_Date" = NOW() WHERE "End_Date" IS NULL
       AND "Execution_Id" IN (SELECT "Execution_Id" FROM "Executions" WHERE "ExecutionRunState_Code" = 'C');
END;
$$;

CREATE PROCEDURE "Executions_SetLatestOnServers"("@ServerId_Csv" TEXT, "@LatestCollection_Execution_Id" INTEGER, "@LatestRemediation_Execution_Id" INTEGER)
LANGUAGE sql AS $$
    UPDATE "Servers"
       SET "LatestCollection_Execution_Id" = "@LatestCollection_Execution_Id",
           "LatestRemediation_Execution_Id" = "@LatestRemediation_Execution_Id"
     WHERE "Server_Id" IN (SELECT "Csv_ToIntegers"("@ServerId_Csv"));
$$;

CREATE PROCEDURE "Executions_SetLatestOnServerRole"("@ServerRole_Id" INTEGER, "@LatestRemediation_Execution_Id" INTEGER)
LANGUAGE sql AS $$
    UPDATE "ServerRoles"
       SET "LatestRemediation_Execution_Id" = "@LatestRemediation_Execution_Id"
     WHERE "ServerRole_Id" = "@ServerRole_Id";
$$;

-- Execution logs: scopes numbered per execution, entries numbered per execution.

CREATE FUNCTION "Executions_CreateLogScope"("@Execution_Id" INTEGER, "@Scope_Name" BYTEA, "@Parent_Scope_Sequence" INTEGER, "@Start_Date" TIMESTAMPTZ, INOUT "@Scope_Sequence" INTEGER)
LANGUAGE plpgsql AS $$
BEGIN
    PERFORM 1 FROM "Executions" WHERE "Execution_Id" = "@Execution_Id" FOR UPDATE;
    INSERT INTO "ScopedExecutionLogs" ("Execution_Id", "Scope_Sequence", "Parent_Scope_Sequence", "Scope_Name", "Start_Date")
    SELECT "@Execution_Id",
           COALESCE((SELECT MAX("Scope_Sequence") FROM "ScopedExecutionLogs" WHERE "Execution_Id" = "@Execution_Id"), 0) + 1,
           "@Parent_Scope_Sequence", "@Scope_Name", COALESCE("@Start_Date", NOW())
    RETURNING "Scope_Sequence" INTO "@Scope_Sequence";
END;
$$;

CREATE PROCEDURE "Executions_CompleteLogScope"("@Execution_Id" INTEGER, "@Scope_Sequence" INTEGER, "@End_Date" TIMESTAMPTZ, "@HighestLogEntry_Level" INTEGER, "@SetHighest_Indicator" BOOLEAN)
LANGUAGE sql AS $$
    UPDATE "ScopedExecutionLogs" L
       SET "End_Date" = COALESCE("@End_Date", NOW()),
           "HighestLogEntry_Level" = CASE
                                         WHEN "@SetHighest_Indicator" THEN "@HighestLogEntry_Level"
                                         ELSE (SELECT MAX(E."LogEntry_Level") FROM "ScopedExecutionLogEntries" E
                                                WHERE E."Execution_Id" = L."Execution_Id" AND E."Scope_Sequence" = L."Scope_Sequence")
                                     END
     WHERE L."Execution_Id" = "@Execution_Id" AND L."Scope_Sequence" = "@Scope_Sequence";
$$;

CREATE PROCEDURE "Executions_AddLogEntry"("@Execution_Id" INTEGER, "@Scope_Sequence" INTEGER, "@LogEntry_Level" INTEGER, "@LogEntry_Text" BYTEA, "@LogEntry_Date" TIMESTAMPTZ, "@LogEntry_Sequence" INTEGER)
LANGUAGE sql AS $$
    INSERT INTO "ScopedExecutionLogEntries" ("Execution_Id", "Scope_Sequence", "LogEntry_Sequence", "LogEntry_Level", "LogEntry_Text", "LogEntry_Date")
    VALUES ("@Execution_Id", "@Scope_Sequence",
            COALESCE("@LogEntry_Sequence", (SELECT COALESCE(MAX("LogEntry_Sequence"), 0) + 1 FROM "ScopedExecutionLogEntries" WHERE "Execution_Id" = "@Execution_Id")),
            COALESCE("@LogEntry_Level", 0), "@LogEntry_Text", COALESCE("@LogEntry_Date", NOW()));
$$;

-- LogEntries_Table is a jsonb array of {LogEntry_Sequence, LogEntry_Level, LogEntry_Text (base64),
-- LogEntry_Date}; each entry's sequence is offset by Start_Sequence, or, when that is null, by the
-- execution's highest sequence so far.
CREATE PROCEDURE "Executions_AddLogEntries"("@Execution_Id" INTEGER, "@Scope_Sequence" INTEGER, "@LogEntries_Table" JSONB, "@Start_Sequence" INTEGER)
LANGUAGE plpgsql AS $$
DECLARE
    "@Offset" INTEGER := "@Start_Sequence";
BEGIN
    IF "@Offset" IS NULL THEN
        PERFORM 1 FROM "Executions" WHERE "Execution_Id" = "@Execution_Id" FOR UPDATE;
        SELECT COALESCE(MAX("LogEntry_Sequence"), 0) INTO "@Offset" FROM "ScopedExecutionLogEntries" WHERE "Execution_Id" = "@Execution_Id";
    END IF;

    INSERT INTO "ScopedExecutionLogEntries" ("Execution_Id", "Scope_Sequence", "LogEntry_Sequence", "LogEntry_Level", "LogEntry_Text", "LogEntry_Date")
    SELECT "@Execution_Id",
           "@Scope_Sequence",
           "@Offset" + (E->>'LogEntry_Sequence')::INTEGER,
           COALESCE((E->>'LogEntry_Level')::INTEGER, 0),
           DECODE(E->>'LogEntry_Text', 'base64'),
           COALESCE((E->>'LogEntry_Date')::TIMESTAMPTZ, NOW())
      FROM JSONB_ARRAY_ELEMENTS(COALESCE("@LogEntries_Table", '[]'::JSONB)) E;
END;
$$;

CREATE FUNCTION "Executions_GetExecutionLogScopes"("@Execution_Id" INTEGER) RETURNS SETOF "ScopedExecutionLogs"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "ScopedExecutionLogs" WHERE "Execution_Id" = "@Execution_Id" ORDER BY "Scope_Sequence";
$$;

-- Entries of the execution (of one scope, or of the scopes whose highest level reaches the minimum);
-- debug entries (level below 10) only with IncludeDebug_Indicator.
CREATE FUNCTION "Executions_GetLogEntries"("@Execution_Id" INTEGER, "@Scope_Sequence" INTEGER, "@Minimum_Scope_HighestLogEntry_Level" INTEGER, "@IncludeDebug_Indicator" BOOLEAN)
RETURNS SETOF "ScopedExecutionLogEntries"
LANGUAGE sql STABLE AS $$
    SELECT E.*
      FROM "ScopedExecutionLogEntries" E
     INNER JOIN "ScopedExecutionLogs" L ON L."Execution_Id" = E."Execution_Id" AND L."Scope_Sequence" = E."Scope_Sequence"
     WHERE E."Execution_Id" = "@Execution_Id"
       AND ("@Scope_Sequence" IS NULL OR E."Scope_Sequence" = "@Scope_Sequence")
       AND ("@Minimum_Scope_HighestLogEntry_Level" IS NULL OR L."HighestLogEntry_Level" >= "@Minimum_Scope_HighestLogEntry_Level")
       AND (COALESCE("@IncludeDebug_Indicator", FALSE) OR E."LogEntry_Level" >= 10)
     ORDER BY E."LogEntry_Sequence";
$$;

-- Entries after the given sequence.
CREATE FUNCTION "Executions_GetPartialExecutionLog"("@Execution_Id" INTEGER, "@Minimum_LogEntry_Sequence" INTEGER, "@IncludeDebug_Indicator" BOOLEAN)
RETURNS SETOF "ScopedExecutionLogEntries"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "ScopedExecutionLogEntries"
     WHERE "Execution_Id" = "@Execution_Id"
       AND "LogEntry_Sequence" > COALESCE("@Minimum_LogEntry_Sequence", 0)
       AND (COALESCE("@IncludeDebug_Indicator", FALSE) OR "LogEntry_Level" >= 10)
     ORDER BY "LogEntry_Sequence";
$$;

-- Exclusive locks: a queue per token; the holder is the entry with the lowest sequence.

CREATE FUNCTION "ExclusiveLocks_EnterLock"("@Token_Name" TEXT, "@Execution_Id" INTEGER, INOUT "@Lock_Sequence" INTEGER)
LANGUAGE plpgsql AS $$
BEGIN
    PERFORM PG_ADVISORY_XACT_LOCK(HASHTEXT('ExclusiveLocks:' || LOWER("@Token_Name")));
    SELECT COALESCE(MAX("Lock_Sequence"), 0) + 1 INTO "@Lock_Sequence"
      FROM "ExclusiveLocks" WHERE LOWER("Token_Name") = LOWER("@Token_Name");
    INSERT INTO "ExclusiveLocks" ("Token_Name", "Lock_Sequence", "Execution_Id", "Enter_Date", "Acquire_Date")
    VALUES (LOWER("@Token_Name"), "@Lock_Sequence", (SELECT "Execution_Id" FROM "Executions" WHERE "Execution_Id" = "@Execution_Id"), NOW(),
            CASE WHEN "@Lock_Sequence" = 1 THEN NOW() END);
END;
$$;

CREATE FUNCTION "ExclusiveLocks_TryAcquireLock"("@Token_Name" TEXT, "@Lock_Sequence" INTEGER, INOUT "@Acquired_Indicator" BOOLEAN)
LANGUAGE plpgsql AS $$
BEGIN
    PERFORM PG_ADVISORY_XACT_LOCK(HASHTEXT('ExclusiveLocks:' || LOWER("@Token_Name")));
    "@Acquired_Indicator" := NOT EXISTS (SELECT 1 FROM "ExclusiveLocks"
                                          WHERE "Token_Name" = LOWER("@Token_Name") AND "Lock_Sequence" < "@Lock_Sequence");
    IF "@Acquired_Indicator" THEN
        UPDATE "ExclusiveLocks" SET "Acquire_Date" = COALESCE("Acquire_Date", NOW())
         WHERE "Token_Name" = LOWER("@Token_Name") AND "Lock_Sequence" = "@Lock_Sequence";
    END IF;
END;
$$;

CREATE PROCEDURE "ExclusiveLocks_ReleaseLock"("@Token_Name" TEXT, "@Lock_Sequence" INTEGER)
LANGUAGE sql AS $$
    DELETE FROM "ExclusiveLocks" WHERE "Token_Name" = LOWER("@Token_Name") AND "Lock_Sequence" = "@Lock_Sequence";
$$;

-- Rafts and their items; each save of an item adds a version.

CREATE FUNCTION "Rafts_CreateOrUpdateRaft"("@Raft_Name" TEXT, "@Environment_Id" INTEGER, "@Raft_Configuration" XML, "@RestrictToPipelineRafts_Indicator" BOOLEAN, INOUT "@Raft_Id" INTEGER)
LANGUAGE plpgsql AS $$
BEGIN
    IF "@Raft_Id" IS NULL THEN
        INSERT INTO "Rafts" ("Raft_Name", "Environment_Id", "Raft_Configuration", "RestrictToPipelineRafts_Indicator")
        VALUES ("@Raft_Name", "@Environment_Id", "@Raft_Configuration", COALESCE("@RestrictToPipelineRafts_Indicator", FALSE))
        RETURNING "Raft_Id" INTO "@Raft_Id";
    ELSE
        UPDATE "Rafts"
           SET "Raft_Name" = COALESCE("@Raft_Name", "Raft_Name"),
               "Environment_Id" = "@Environment_Id",
               "Raft_Configuration" = COALESCE("@Raft_Configuration", "Raft_Configuration"),
               "RestrictToPipelineRafts_Indicator" = COALESCE("@RestrictToPipelineRafts_Indicator", "RestrictToPipelineRafts_Indicator")
         WHERE "Raft_Id" = "@Raft_Id";
    END IF;
END;
$$;

CREATE PROCEDURE "Rafts_DeleteRaft"("@Raft_Id" INTEGER)
LANGUAGE sql AS $$
    DELETE FROM "Rafts" WHERE "Raft_Id" = "@Raft_Id";
$$;

CREATE FUNCTION "Rafts_GetRaft"("@Raft_Id" INTEGER) RETURNS SETOF "Rafts"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "Rafts" WHERE "Raft_Id" = "@Raft_Id";
$$;

CREATE FUNCTION "Rafts_GetRafts"() RETURNS SETOF "Rafts"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "Rafts" ORDER BY "Raft_Name";
$$;

CREATE FUNCTION "Rafts_CreateOrUpdateRaftItem"("@Raft_Id" INTEGER, "@RaftItemType_Code" INTEGER, "@RaftItem_Name" TEXT, "@ModifiedOn_Date" TIMESTAMPTZ,
                                               "@ModifiedBy_User_Name" TEXT, "@Content_Bytes" BYTEA, INOUT "@RaftItem_Id" INTEGER)
LANGUAGE plpgsql AS $$
BEGIN
    IF "@RaftItem_Id" IS NULL THEN
        SELECT "RaftItem_Id" INTO "@RaftItem_Id"
          FROM "RaftItems"
         WHERE "Raft_Id" = "@Raft_Id" AND "RaftItemType_Code" = "@RaftItemType_Code" AND LOWER("RaftItem_Name") = LOWER("@RaftItem_Name")
           FOR UPDATE;
    ELSE
        PERFORM 1 FROM "RaftItems" WHERE "RaftItem_Id" = "@RaftItem_Id" FOR UPDATE;
    END IF;

    IF "@RaftItem_Id" IS NULL THEN
        INSERT INTO "RaftItems" ("Raft_Id", "RaftItemType_Code", "RaftItem_Name", "Active_Indicator")
        VALUES ("@Raft_Id", "@RaftItemType_Code", "@RaftItem_Name", TRUE)
        RETURNING "RaftItem_Id" INTO "@RaftItem_Id";
    ELSE
        UPDATE "RaftItems"
           SET "RaftItem_Name" = COALESCE("@RaftItem_Name", "RaftItem_Name"),
               "Active_Indicator" = TRUE
         WHERE "RaftItem_Id" = "@RaftItem_Id";
    END IF;

    INSERT INTO "RaftItemVersions" ("RaftItem_Id", "RaftItemVersion_Number", "ModifiedOn_Date", "ModifiedBy_User_Name", "Content_Bytes")
    SELECT "@RaftItem_Id",
           COALESCE((SELECT MAX("RaftItemVersion_Number") FROM "RaftItemVersions" WHERE "RaftItem_Id" = "@RaftItem_Id"), 0) + 1,
           COALESCE("@ModifiedOn_Date", NOW()),
           COALESCE("@ModifiedBy_User_Name", "Session_GetUserName"()),
           "@Content_Bytes";
END;
$$;

-- Without PurgeHistory_Indicator the item is only deactivated and keeps its versions.
CREATE PROCEDURE "Rafts_DeleteRaftItem"("@Raft_Id" INTEGER, "@RaftItemType_Code" INTEGER, "@RaftItem_Name" TEXT, "@PurgeHistory_Indicator" BOOLEAN)
LANGUAGE plpgsql AS $$
BEGIN
    IF COALESCE("@PurgeHistory_Indicator", FALSE) THEN
        DELETE FROM "RaftItems"
         WHERE "Raft_Id" = "@Raft_Id" AND "RaftItemType_Code" = "@RaftItemType_Code" AND LOWER("RaftItem_Name") = LOWER("@RaftItem_Name");
    ELSE
        UPDATE "RaftItems" SET "Active_Indicator" = FALSE
         WHERE "Raft_Id" = "@Raft_Id" AND "RaftItemType_Code" = "@RaftItemType_Code" AND LOWER("RaftItem_Name") = LOWER("@RaftItem_Name");
    END IF;
END;
$$;

CREATE PROCEDURE "Rafts_DeleteRaftItemVersion"("@RaftItem_Id" INTEGER, "@RaftItemVersion_Number" INTEGER)
LANGUAGE sql AS $$
    DELETE FROM "RaftItemVersions" WHERE "RaftItem_Id" = "@RaftItem_Id" AND "RaftItemVersion_Number" = "@RaftItemVersion_Number";
$$;

CREATE FUNCTION "Rafts_GetRaftItemVersions"("@RaftItem_Id" INTEGER) RETURNS SETOF "RaftItemVersions"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "RaftItemVersions" WHERE "RaftItem_Id" = "@RaftItem_Id" ORDER BY "RaftItemVersion_Number" DESC;
$$;

-- Active items with their latest version; contents only with IncludeContents_Indicator.
CREATE FUNCTION "Rafts_GetRaftItems"("@Raft_Id" INTEGER, "@RaftItemType_Code" INTEGER, "@RaftItem_Name" TEXT, "@IncludeContents_Indicator" BOOLEAN)
RETURNS SETOF "RaftItems_Extended"
LANGUAGE sql STABLE AS $$
    SELECT I."RaftItem_Id", I."Raft_Id", I."RaftItemType_Code", I."RaftItem_Name", I."Active_Indicator", I."RaftItemVersion_Number",
           I."ModifiedOn_Date", I."ModifiedBy_User_Name",
           CASE WHEN COALESCE("@IncludeContents_Indicator", FALSE) THEN I."Content_Bytes" END,
           I."RaftItem_Size"
      FROM "RaftItems_Extended" I
     WHERE I."Active_Indicator"
       AND ("@Raft_Id" IS NULL OR I."Raft_Id" = "@Raft_Id")
       AND ("@RaftItemType_Code" IS NULL OR I."RaftItemType_Code" = "@RaftItemType_Code")
       AND ("@RaftItem_Name" IS NULL OR LOWER(I."RaftItem_Name") = LOWER("@RaftItem_Name"))
     ORDER BY I."Raft_Id", I."RaftItemType_Code", I."RaftItem_Name";
$$;

CREATE PROCEDURE "Rafts_RenameRaftItem"("@RaftItem_Id" INTEGER, "@RaftItem_Name" TEXT)
LANGUAGE sql AS $$
    UPDATE "RaftItems" SET "RaftItem_Name" = "@RaftItem_Name" WHERE "RaftItem_Id" = "@RaftItem_Id";
$$;

-- Replaces the discovered items of every raft named in the jsonb array of {Raft_Id,
-- RaftItemType_Code, RaftItem_Name, DisplayName_Text, Description_Text}.
CREATE PROCEDURE "Rafts_RecordDiscoveredItems"("@DiscoveredRaftItemEntry_Table" JSONB)
LANGUAGE sql AS $$
    DELETE FROM "DiscoveredRaftItems"
     WHERE "Raft_Id" IN (SELECT (E->>'Raft_Id')::INTEGER FROM JSONB_ARRAY_ELEMENTS(COALESCE("@DiscoveredRaftItemEntry_Table", '[]'::JSONB)) E);

    INSERT INTO "DiscoveredRaftItems" ("Raft_Id", "RaftItemType_Code", "RaftItem_Name", "DisplayName_Text", "Description_Text")
    SELECT DISTINCT ON ((E->>'Raft_Id')::INTEGER, (E->>'RaftItemType_Code')::INTEGER, E->>'RaftItem_Name')
           (E->>'Raft_Id')::INTEGER, (E->>'RaftItemType_Code')::INTEGER, E->>'RaftItem_Name', E->>'DisplayName_Text', E->>'Description_Text'
      FROM JSONB_ARRAY_ELEMENTS(COALESCE("@DiscoveredRaftItemEntry_Table", '[]'::JSONB)) E
     WHERE (E->>'Raft_Id')::INTEGER IN (SELECT "Raft_Id" FROM "Rafts");
$$;

-- Credentials and secure resources

CREATE FUNCTION "Credentials_CreateOrUpdateCredential"("@Credential_Name" TEXT, "@Environment_Id" INTEGER, "@LegacyResourceCredentialType_Name" TEXT, "@Configuration_Xml" XML,
                                                       "@AllowFunctionAccess_Indicator" BOOLEAN, INOUT "@Credential_Id" INTEGER)
LANGUAGE plpgsql AS $$
BEGIN
    IF "@Credential_Id" IS NULL THEN
        INSERT INTO "Credentials" ("Credential_Name", "Environment_Id", "LegacyResourceCredentialType_Name", "Configuration_Xml", "AllowFunctionAccess_Indicator")
        VALUES ("@Credential_Name", "@Environment_Id", "@LegacyResourceCredentialType_Name", "@Configuration_Xml", COALESCE("@AllowFunctionAccess_Indicator", FALSE))
        RETURNING "Credential_Id" INTO "@Credential_Id";
    ELSE
        UPDATE "Credentials"
           SET "Credential_Name" = COALESCE("@Credential_Name", "Credential_Name"),
               "Environment_Id" = "@Environment_Id",
               "LegacyResourceCredentialType_Name" = COALESCE("@LegacyResourceCredentialType_Name", "LegacyResourceCredentialType_Name"),
               "Configuration_Xml" = COALESCE("@Configuration_Xml", "Configuration_Xml"),
               "AllowFunctionAccess_Indicator" = COALESCE("@AllowFunctionAccess_Indicator", "AllowFunctionAccess_Indicator")
         WHERE "Credential_Id" = "@Credential_Id";
    END IF;
END;
$$;

CREATE PROCEDURE "Credentials_DeleteCredential"("@Credential_Id" INTEGER)
LANGUAGE sql AS $$
    DELETE FROM "Credentials" WHERE "Credential_Id" = "@Credential_Id";
$$;

CREATE FUNCTION "Credentials_GetCredential"("@Credential_Id" INTEGER) RETURNS SETOF "Credentials_Extended"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "Credentials_Extended" WHERE "Credential_Id" = "@Credential_Id";
$$;

CREATE FUNCTION "Credentials_GetCredentials"() RETURNS SETOF "Credentials_Extended"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "Credentials_Extended" ORDER BY "Credential_Name";
$$;

CREATE FUNCTION "SecureResources_CreateOrUpdateSecureResource"("@SecureResource_Name" TEXT, "@SecureResource_Description" TEXT, "@ResourceType_Code" TEXT, "@Configuration_Xml" XML,
                                                               "@Credential_Name" TEXT, INOUT "@SecureResource_Id" INTEGER)
LANGUAGE plpgsql AS $$
BEGIN
    IF "@SecureResource_Id" IS NULL THEN
        INSERT INTO "SecureResources" ("SecureResource_Name", "SecureResource_Description", "ResourceType_Code", "Configuration_Xml", "Credential_Name")
        VALUES ("@SecureResource_Name", "@SecureResource_Description", "@ResourceType_Code", "@Configuration_Xml", "@Credential_Name")
        RETURNING "SecureResource_Id" INTO "@SecureResource_Id";
    ELSE
        UPDATE "SecureResources"
           SET "SecureResource_Name" = COALESCE("@SecureResource_Name", "SecureResource_Name"),
               "SecureResource_Description" = "@SecureResource_Description",
               "ResourceType_Code" = COALESCE("@ResourceType_Code", "ResourceType_Code"),
               "Configuration_Xml" = COALESCE("@Configuration_Xml", "Configuration_Xml"),
               "Credential_Name" = "@Credential_Name"
         WHERE "SecureResource_Id" = "@SecureResource_Id";
    END IF;
END;
$$;

CREATE PROCEDURE "SecureResources_DeleteSecureResource"("@SecureResource_Id" INTEGER)
LANGUAGE sql AS $$
    DELETE FROM "SecureResources" WHERE "SecureResource_Id" = "@SecureResource_Id";
$$;

CREATE FUNCTION "SecureResources_GetSecureResource"("@SecureResource_Id" INTEGER) RETURNS SETOF "SecureResources"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "SecureResources" WHERE "SecureResource_Id" = "@SecureResource_Id";
$$;

CREATE FUNCTION "SecureResources_GetSecureResources"() RETURNS SETOF "SecureResources"
LANGUAGE sql STABLE AS $$
    SELECT * FROM "SecureResources" ORDER BY "SecureResource_Name";
$$;
