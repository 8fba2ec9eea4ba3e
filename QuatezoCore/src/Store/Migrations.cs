using Microsoft.Data.Sqlite;

namespace Quatezo.Core.Store;

/// <summary>
/// Forward schema migrations, applied in order, each in its own transaction. The schema version
/// is <c>PRAGMA user_version</c>.
/// </summary>
internal static class Migrations
{
    /// <summary>
    /// Each entry of Steps is one schema version, so the newest version number equals the count of
    /// steps.
    /// </summary>
    internal static int Latest => Steps.Length;

    /// <summary>
    /// Runs every step from the stored version up to Latest. A fresh database reports user_version
    /// 0, so it runs all steps from v1.
    /// </summary>
    internal static void Apply(SqliteConnection connection)
    {
        using var query = connection.CreateCommand();
        query.CommandText = "PRAGMA user_version";
        var version = (long)query.ExecuteScalar()!;
        // A store written by a newer build is refused rather than opened. Its schema may hold
        // changes this build would misread or overwrite.
        if (version > Steps.Length)
        {
            throw new InvalidOperationException($"the store is at version {version}, newer than this app's {Steps.Length}");
        }
        // Step i builds version i + 1. A store at version 3 runs Steps[3] and Steps[4] and so on,
        // ending at version Steps.Length.
        for (var step = version; step < Steps.Length; step++)
        {
            // Each step gets its own transaction, so a failure rolls back only that step. The
            // store is left at the last version that completed, and the next Apply resumes there.
            using var transaction = connection.BeginTransaction();
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = Steps[step] + $";\nPRAGMA user_version = {step + 1};";
                command.ExecuteNonQuery();
            }
            // Committing per step means an exception in a later step still keeps the earlier
            // versions applied.
            transaction.Commit();
        }
    }

    /// <summary>
    /// v1 is <c>chats</c> and <c>chat_messages</c>. Editing a shipped entry breaks every store
    /// where it has already run: add a migration instead.
    /// </summary>
    private static readonly string[] Steps =
    [
        """
        CREATE TABLE chats (
            id TEXT PRIMARY KEY NOT NULL,
            peerQuatezoId TEXT NOT NULL,
            contactId TEXT,
            title TEXT,
            lastMessageAt INTEGER,
            contactSuggested INTEGER NOT NULL DEFAULT 0,
            createdAt INTEGER NOT NULL,
            isMuted INTEGER NOT NULL DEFAULT 0,
            unreadCount INTEGER NOT NULL DEFAULT 0,
            kind TEXT NOT NULL DEFAULT 'direct',
            groupRole TEXT,
            groupDesc TEXT,
            groupMembers INTEGER,
            groupAccess TEXT,
            groupAddBy TEXT,
            groupForward TEXT,
            groupOwner TEXT,
            groupNotify INTEGER,
            groupState TEXT,
            cursorSeq INTEGER,
            cursorStream INTEGER,
            historyBefore TEXT,
            historyDone INTEGER
        );
        CREATE UNIQUE INDEX index_chats_peerQuatezoId ON chats (peerQuatezoId);
        CREATE TABLE chat_messages (
            id TEXT PRIMARY KEY NOT NULL,
            chatId TEXT NOT NULL REFERENCES chats (id) ON DELETE CASCADE,
            kind TEXT NOT NULL,
            senderQuatezoId TEXT NOT NULL,
            isOutgoing INTEGER NOT NULL,
            body TEXT,
            fileName TEXT,
            fileSize INTEGER,
            filePath TEXT,
            fileId TEXT,
            fileState TEXT NOT NULL DEFAULT 'IDLE',
            timestamp INTEGER NOT NULL,
            serverMessageId TEXT,
            forwardedOriginalMessageId TEXT,
            forwardedOriginalSenderId TEXT,
            forwardedOriginalSenderName TEXT,
            forwardedBatchId TEXT,
            forwardedOriginalTimestamp INTEGER,
            editedAt INTEGER,
            pendingSince INTEGER,
            mediaType TEXT,
            mediaMime TEXT,
            mediaWidth INTEGER,
            mediaHeight INTEGER,
            mediaDurationMs INTEGER,
            mediaThumb BLOB,
            mediaExpiresAt INTEGER,
            quotedJson TEXT,
            seq INTEGER,
            entitiesJson TEXT,
            mediaSpoiler INTEGER,
            mediaStore TEXT,
            systemKind TEXT,
            forwardedOriginalChatId TEXT,
            forwardedOriginalChatName TEXT,
            pointerState TEXT,
            pointerJson TEXT,
            reactionCountsJson TEXT,
            myReactionsJson TEXT,
            pollJson TEXT,
            voteCountsJson TEXT,
            myVotesJson TEXT,
            sealedMediaJson TEXT,
            sendFailure TEXT
        );
        CREATE INDEX index_chat_messages_chatId_timestamp ON chat_messages (chatId, timestamp);
        CREATE INDEX index_chat_messages_serverMessageId ON chat_messages (serverMessageId);
        CREATE INDEX index_chat_messages_fileId ON chat_messages (fileId);
        """,
        // v2: sync_state, one key/value row per relay sync mark.
        """
        CREATE TABLE sync_state (
            name TEXT PRIMARY KEY NOT NULL,
            value TEXT NOT NULL
        );
        """,
        // v3: message_events, peer-authored events (edit, delete, read, reaction) on a target
        // message. remove distinguishes a removed reaction from an added one.
        """
        CREATE TABLE message_events (
            eventId TEXT PRIMARY KEY NOT NULL,
            peerQuatezoId TEXT NOT NULL,
            targetMessageId TEXT NOT NULL,
            senderQuatezoId TEXT NOT NULL,
            kind TEXT NOT NULL,
            text TEXT,
            emoji TEXT,
            remove INTEGER NOT NULL DEFAULT 0,
            timestamp INTEGER NOT NULL,
            targetTimestamp INTEGER,
            entitiesJson TEXT,
            mediaJson TEXT
        );
        CREATE INDEX index_message_events_targetMessageId ON message_events (targetMessageId);
        CREATE INDEX index_message_events_peerQuatezoId ON message_events (peerQuatezoId);
        """,
        // v4: peer_profiles, the cached profile JSON per username, when it was last checked and
        // the avatar bytes (null until downloaded).
        """
        CREATE TABLE peer_profiles (
            username TEXT PRIMARY KEY NOT NULL,
            json TEXT NOT NULL,
            checkedAt INTEGER NOT NULL,
            avatar BLOB
        );
        """,
        // v5: e2ee_marks, one row per marked message.
        """
        CREATE TABLE e2ee_marks (
            messageId TEXT PRIMARY KEY NOT NULL,
            kind TEXT NOT NULL,
            showsRow INTEGER NOT NULL DEFAULT 0,
            payload BLOB,
            lost INTEGER NOT NULL DEFAULT 0
        );
        """,
        // v6: the contact book, one contact per Quatezo ID (quatezoId UNIQUE).
        """
        CREATE TABLE contacts (
            id TEXT PRIMARY KEY NOT NULL,
            quatezoId TEXT NOT NULL,
            givenName TEXT,
            familyName TEXT,
            middleName TEXT,
            organizationName TEXT,
            jobTitle TEXT,
            phoneNumbers TEXT,
            emailAddresses TEXT,
            notes TEXT,
            avatarData BLOB,
            cnIdentifier TEXT,
            createdAt INTEGER NOT NULL,
            syncUpdatedAt INTEGER,
            syncPending INTEGER
        );
        CREATE UNIQUE INDEX index_contacts_quatezoId ON contacts (quatezoId);
        """,
        // v7: the group-avatar cache, one row per room: the profile JSON, the image and event
        // revisions, and the image bytes once downloaded.
        """
        CREATE TABLE group_avatars (
            room TEXT PRIMARY KEY NOT NULL,
            json TEXT NOT NULL,
            imageRev INTEGER,
            eventRev INTEGER,
            image BLOB
        );
        """,
        // v8: the attachments of one message row, by position, with their local file path and
        // state.
        """
        CREATE TABLE post_attachments (
            id TEXT PRIMARY KEY NOT NULL,
            messageRowId TEXT NOT NULL REFERENCES chat_messages (id) ON DELETE CASCADE,
            roomId TEXT NOT NULL,
            fileId TEXT NOT NULL,
            position INTEGER NOT NULL,
            mediaType TEXT NOT NULL,
            mime TEXT,
            size INTEGER,
            width INTEGER,
            height INTEGER,
            durationMs INTEGER,
            thumb BLOB,
            filePath TEXT,
            state TEXT NOT NULL DEFAULT 'IDLE'
        );
        CREATE INDEX index_post_attachments_messageRowId ON post_attachments (messageRowId);
        CREATE INDEX index_post_attachments_fileId ON post_attachments (fileId);
        """,
        // v9: call history, one row per call.
        """
        CREATE TABLE call_history (
            id TEXT PRIMARY KEY NOT NULL,
            peerQuatezoId TEXT NOT NULL,
            kind TEXT NOT NULL,
            isOutgoing INTEGER NOT NULL,
            timestamp INTEGER NOT NULL,
            duration INTEGER NOT NULL,
            status TEXT NOT NULL,
            isSeen INTEGER NOT NULL
        );
        CREATE INDEX index_call_history_timestamp ON call_history (timestamp);
        """,
        // v10: actions JSON on a message row.
        "ALTER TABLE chat_messages ADD COLUMN actionsJson TEXT",
];
}
