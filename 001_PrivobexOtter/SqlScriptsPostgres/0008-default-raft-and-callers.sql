-- What the code reads from every database, new or updated: the Default raft (a database raft,
-- OtterSdkConfig.DefaultRaftName), raft item contents when one item is read by name, the native
-- API's procedure catalogue, refused role dependency loops, jobs that follow their execution, and
-- environments and server roles created under an existing name updating it.
-- Scripts run once per database, so routines changed here are replaced rather than edited in place.

INSERT INTO "Rafts" ("Raft_Name", "Raft_Configuration")
SELECT 'Default', '<Privobex.Otter.Extensions.RaftRepositories.DatabaseRaftRepository Assembly="Otter.Core"><Properties /></Privobex.Otter.Extensions.RaftRepositories.DatabaseRaftRepository>'
 WHERE NOT EXISTS (SELECT 1 FROM "Rafts" WHERE LOWER("Raft_Name") = 'default');

-- Active items with their latest version; contents unless IncludeContents_Indicator is false.
CREATE OR REPLACE FUNCTION "Rafts_GetRaftItems"("@Raft_Id" INTEGER, "@RaftItemType_Code" INTEGER, "@RaftItem_Name" TEXT, "@IncludeContents_Indicator" BOOLEAN)
RETURNS SETOF "RaftItems_Extended"
LANGUAGE sql STABLE AS $$
    SELECT I."RaftItem_Id", I."Raft_Id", I."RaftItemType_Code", I."RaftItem_Name", I."Active_Indicator", I."RaftItemVersion_Number",
           I."ModifiedOn_Date", I."ModifiedBy_User_Name",
           CASE WHEN COALESCE("@IncludeContents_Indicator", TRUE) THEN I."Content_Bytes" END,
           I."RaftItem_Size"
      FROM "RaftItems_Extended" I
     WHERE I."Active_Indicator"
       AND ("@Raft_Id" IS NULL OR I."Raft_Id" = "@Raft_Id")
       AND ("@RaftItemType_Code" IS NULL OR I."RaftItemType_Code" = "@RaftItemType_Code")
       AND ("@RaftItem_Name" IS NULL OR LOWER(I."RaftItem_Name") = LOWER("@RaftItem_Name"))
     ORDER BY I."Raft_Id", I."RaftItemType_Code", I."RaftItem_Name";
$$;

-- The routines of this schema as the native API and its reference page list them: a set-returning
-- routine gives a DataTable of its row type, INOUT/OUT arguments the output properties. Helpers that
-- other routines call, and routines taking a table (JSONB) argument, are internal.
CREATE FUNCTION "__GetStoredProcInfo"()
RETURNS TABLE ("StoredProc_Name" TEXT, "Internal_Indicator" BOOLEAN, "ReturnType_Name" TEXT, "DataTableNames_Csv" TEXT,
               "OutputPropertyNames_Csv" TEXT, "Description_Text" TEXT, "Remarks_Text" TEXT)
LANGUAGE sql STABLE AS $$
    SELECT P.proname::TEXT,
           P.proname LIKE '\_\_%'
               OR P.proname IN ('Csv_ToIntegers', 'Csv_ToStrings', 'Session_GetUserName', 'Session_SetUserName', 'Servers_SearchServers_FilterServers', 'Rafts_GetDiscoveredItems')
               OR 'jsonb'::REGTYPE = ANY (P.proargtypes::OID[]),
           CASE WHEN P.proretset THEN 'DataTable' WHEN P.prokind = 'p' OR P.prorettype = 'void'::REGTYPE THEN 'None' ELSE 'Scalar' END,
           CASE WHEN P.proretset AND T.typtype = 'c' THEN T.typname::TEXT END,
           (SELECT STRING_AGG(LTRIM(A.name, '@'), ',' ORDER BY A.n)
              FROM UNNEST(P.proargnames, P.proargmodes) WITH ORDINALITY A(name, mode, n)
             WHERE A.mode IN ('o', 'b')),
           OBJ_DESCRIPTION(P.oid, 'pg_proc'),
           NULL::TEXT
      FROM pg_proc P
     INNER JOIN pg_type T ON T.oid = P.prorettype
     WHERE P.pronamespace = CURRENT_SCHEMA()::REGNAMESPACE
       AND P.prokind IN ('f', 'p')
     ORDER BY P.proname;
$$;

-- Creating a server role under a name that exists updates that role: the onboarding's demo roles are upserted by
-- name (OnboardingUtil.CreateDemoRolesAsync), and /demo "recreates" them while they exist. A dependency loop is refused.
CREATE OR REPLACE FUNCTION "ServerRoles_CreateOrUpdateServerRole"("@ServerRole_Name" TEXT, "@Description_Text" TEXT, "@Raft_Id" INTEGER, "@ServerIds_Csv" TEXT,
                                                                  "@DependsOnServerRoleIds_Csv" TEXT, "@CollectOperations_Csv" TEXT, INOUT "@ServerRole_Id" INTEGER)
LANGUAGE plpgsql AS $$
BEGIN
    IF "@ServerRole_Id" IS NULL THEN
        SELECT "ServerRole_Id" INTO "@ServerRole_Id" FROM "ServerRoles" WHERE "ServerRole_Name" = "@ServerRole_Name";
    END IF;

    IF "@ServerRole_Id" IS NULL THEN
        INSERT INTO "ServerRoles" ("ServerRole_Name", "Description_Text", "Raft_Id", "CollectOperations_Csv")
        VALUES ("@ServerRole_Name", "@Description_Text", "@Raft_Id", "@CollectOperations_Csv")
        RETURNING "ServerRole_Id" INTO "@ServerRole_Id";
    ELSE
        UPDATE "ServerRoles"
           SET "ServerRole_Name" = COALESCE("@ServerRole_Name", "ServerRole_Name"),
               "Description_Text" = COALESCE("@Description_Text", "Description_Text"),
               "Raft_Id" = COALESCE("@Raft_Id", "Raft_Id"),
               "CollectOperations_Csv" = COALESCE("@CollectOperations_Csv", "CollectOperations_Csv")
         WHERE "ServerRole_Id" = "@ServerRole_Id";
    END IF;

    IF "@ServerIds_Csv" IS NOT NULL THEN
        DELETE FROM "ServerRoleServers"
         WHERE "ServerRole_Id" = "@ServerRole_Id"
           AND "Server_Id" NOT IN (SELECT "Csv_ToIntegers"("@ServerIds_Csv"));
        INSERT INTO "ServerRoleServers" ("ServerRole_Id", "Server_Id")
        SELECT "@ServerRole_Id", S."Server_Id"
          FROM "Servers" S
         WHERE S."Server_Id" IN (SELECT "Csv_ToIntegers"("@ServerIds_Csv"))
        ON CONFLICT DO NOTHING;
    END IF;

    IF "@DependsOnServerRoleIds_Csv" IS NOT NULL THEN
        DELETE FROM "ServerRoleDependencies" WHERE "ServerRole_Id" = "@ServerRole_Id";
        INSERT INTO "ServerRoleDependencies" ("ServerRole_Id", "DependsOn_ServerRole_Id")
        SELECT "@ServerRole_Id", R."ServerRole_Id"
          FROM "ServerRoles" R
         WHERE R."ServerRole_Id" IN (SELECT "Csv_ToIntegers"("@DependsOnServerRoleIds_Csv"))
           AND R."ServerRole_Id" <> "@ServerRole_Id";

        IF EXISTS (WITH RECURSIVE D ("ServerRole_Id") AS (
                       SELECT "DependsOn_ServerRole_Id" FROM "ServerRoleDependencies" WHERE "ServerRole_Id" = "@ServerRole_Id"
                       UNION
                       SELECT SRD."DependsOn_ServerRole_Id" FROM "ServerRoleDependencies" SRD INNER JOIN D ON SRD."ServerRole_Id" = D."ServerRole_Id")
                   SELECT 1 FROM D WHERE D."ServerRole_Id" = "@ServerRole_Id") THEN
            RAISE EXCEPTION 'Circular dependency: server role % would depend on itself.', "@ServerRole_Id";
        END IF;
    END IF;
END;
$$;

-- A job's execution completed by any path moves the job on as ActiveJobExecution does: a
-- recurring job waits for its next run, any other job is completed.
CREATE OR REPLACE PROCEDURE "Executions_CompleteExecution"("@Execution_Id" INTEGER, "@End_Date" TIMESTAMPTZ, "@ExecutionStatus_Code" TEXT)
LANGUAGE sql AS $$
    UPDATE "Executions"
       SET "ExecutionRunState_Code" = 'C',
           "End_Date" = COALESCE("@End_Date", NOW()),
           "ExecutionStatus_Code" = COALESCE("@ExecutionStatus_Code", "ExecutionStatus_Code", 'S')
     WHERE "Execution_Id" = "@Execution_Id";

    UPDATE "Jobs" J
       SET "JobState_Code" = CASE WHEN J."Recurring_Indicator" THEN 'P' ELSE 'C' END,
           "LastRun_Date" = X."End_Date"
      FROM "Executions" X
     WHERE X."Execution_Id" = "@Execution_Id"
       AND J."Job_Id" = X."Job_Id"
       AND J."JobState_Code" IN ('P', 'R');
$$;

-- Creating an environment under a name that exists updates that environment: the onboarding's demo servers ask for
-- "Testing" and "Production" once per server, from a list read before the first was created.

CREATE OR REPLACE FUNCTION "Environments_CreateOrUpdateEnvironment"("@Environment_Name" TEXT, "@ServerIds_Csv" TEXT, "@Parent_Environment_Id" INTEGER, INOUT "@Environment_Id" INTEGER)
LANGUAGE plpgsql AS $$
BEGIN
    IF "@Environment_Id" IS NULL THEN
        SELECT "Environment_Id" INTO "@Environment_Id" FROM "Environments" WHERE "Environment_Name" = "@Environment_Name";
    END IF;

    IF "@Environment_Id" IS NULL THEN
        INSERT INTO "Environments" ("Environment_Name", "Parent_Environment_Id")
        VALUES ("@Environment_Name", "@Parent_Environment_Id")
        RETURNING "Environment_Id" INTO "@Environment_Id";
    ELSE
        UPDATE "Environments"
           SET "Environment_Name" = COALESCE("@Environment_Name", "Environment_Name"),
               "Parent_Environment_Id" = "@Parent_Environment_Id"
         WHERE "Environment_Id" = "@Environment_Id";
    END IF;

    IF "@ServerIds_Csv" IS NOT NULL THEN
        DELETE FROM "EnvironmentServers"
         WHERE "Environment_Id" = "@Environment_Id"
           AND "Server_Id" NOT IN (SELECT "Csv_ToIntegers"("@ServerIds_Csv"));
        INSERT INTO "EnvironmentServers" ("Environment_Id", "Server_Id")
        SELECT "@Environment_Id", S."Server_Id"
          FROM "Servers" S
         WHERE S."Server_Id" IN (SELECT "Csv_ToIntegers"("@ServerIds_Csv"))
        ON CONFLICT DO NOTHING;
    END IF;
END;
$$;
