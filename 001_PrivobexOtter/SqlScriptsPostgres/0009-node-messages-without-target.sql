-- A node message with no target node is meant for the service (the web application sends so): the
-- first service node to read its messages takes it.

ALTER TABLE "NodeMessages" ALTER COLUMN "Target_ClusterNode_Id" DROP NOT NULL;

-- Returns the node's unprocessed messages, with those of no target when the node is a service, and
-- marks them processed; processed messages older than a day are removed.
CREATE OR REPLACE FUNCTION "NodeMessages_GetMessagesForNode"("@Target_ClusterNode_Id" INTEGER) RETURNS SETOF "NodeMessages"
LANGUAGE plpgsql AS $$
BEGIN
    DELETE FROM "NodeMessages" WHERE "Processed_Indicator" AND "Created_Date" < NOW() - INTERVAL '1 day';
    RETURN QUERY
    UPDATE "NodeMessages" M
       SET "Processed_Indicator" = TRUE
     WHERE (M."Target_ClusterNode_Id" = "@Target_ClusterNode_Id"
            OR M."Target_ClusterNode_Id" IS NULL
               AND EXISTS (SELECT 1 FROM "ClusterNodes" N WHERE N."ClusterNode_Id" = "@Target_ClusterNode_Id" AND N."NodeType_Code" = 'S'))
       AND NOT M."Processed_Indicator"
    RETURNING M.*;
END;
$$;
