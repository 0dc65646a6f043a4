-- Rows the code expects on a new installation: the built-in user directory (id 1), the Admin user
-- (password "Admin": PBKDF2-SHA1, 10000 iterations, 10-byte salt, 20-byte hash, as
-- BuiltInDirectory computes it) in the Administrators group, the tasks of SecuredTask, and the
-- Administer role granted to Administrators.

INSERT INTO "UserDirectories" ("UserDirectory_Id", "UserDirectory_Name", "UserDirectory_Configuration", "Enabled_Indicator")
OVERRIDING SYSTEM VALUE
VALUES (1, 'Built-In', '<Privobex.Otter.Security.UserDirectories.BuiltInDirectory Assembly="Otter.Core"><Properties /></Privobex.Otter.Security.UserDirectories.BuiltInDirectory>', TRUE);
SELECT SETVAL(PG_GET_SERIAL_SEQUENCE('"UserDirectories"', 'UserDirectory_Id'), 1);

INSERT INTO "Configuration" ("Key_Name", "Value_Text") VALUES ('Web.UserDirectoryId', '1');

INSERT INTO "Groups" ("Group_Name") VALUES ('Administrators');

INSERT INTO "Users" ("User_Name", "Display_Name", "Email_Address", "Password_Bytes", "Salt_Bytes", "ChangePasswordOnLogin_Indicator")
VALUES ('Admin', 'Admin', NULL, '\x875b2c46be741411d902166169cbee7f6645a291'::BYTEA, '\xab2d91ecab75dbcdf2b2'::BYTEA, FALSE);

INSERT INTO "UserGroups" ("User_Name", "Group_Name") VALUES ('Admin', 'Administrators');

INSERT INTO "Tasks" ("Task_Id", "Task_Name", "EnvironmentScopable_Indicator")
VALUES (1, 'Admin_ConfigureOtter', FALSE),
       (2, 'Admin_ViewErrorLog', FALSE),
       (3, 'Assets_Manage', TRUE),
       (4, 'Assets_View', TRUE),
       (5, 'ConfigurationPlans_Manage', TRUE),
       (6, 'ConfigurationPlans_View', TRUE),
       (7, 'Credentials_Manage', TRUE),
       (8, 'Credentials_ViewPasswords', TRUE),
       (9, 'Environments_Manage', FALSE),
       (10, 'Executions_View', TRUE),
       (11, 'Executions_ViewDebugLogs', TRUE),
       (12, 'Jobs_Manage', TRUE),
       (13, 'Jobs_ViewHistory', TRUE),
       (14, 'OrchestrationPlans_Manage', TRUE),
       (15, 'OrchestrationPlans_View', TRUE),
       (16, 'Roles_Manage', FALSE),
       (17, 'Servers_Manage', TRUE),
       (18, 'Servers_View', TRUE),
       (19, 'Variables_Manage', TRUE),
       (20, 'Variables_View', TRUE);

INSERT INTO "Roles" ("Role_Name", "Role_Description")
VALUES ('Administer', 'Allows unrestricted access to all functionality within Otter.');

INSERT INTO "RoleTasks" ("Role_Id", "Task_Id")
SELECT R."Role_Id", T."Task_Id" FROM "Roles" R CROSS JOIN "Tasks" T WHERE R."Role_Name" = 'Administer';

INSERT INTO "Privileges" ("Principal_Name", "PrincipalType_Code", "Role_Id", "Environment_Id", "PrivilegeType_Code")
SELECT 'Administrators', 'G', R."Role_Id", NULL, 'G' FROM "Roles" R WHERE R."Role_Name" = 'Administer';
