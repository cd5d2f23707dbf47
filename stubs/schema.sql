-- Stand-in database (SQLite): the tables and columns that the SQL of src/ and of stubs/ reads.
-- Times are text 'yyyy-MM-dd HH:mm:ss'; durations are in 100-nanosecond units; behaviour ids are
-- lower-case Guid text.
CREATE TABLE qmecdr (Id TEXT, CallStartTime TEXT, CallEndTime TEXT, QueueName TEXT, QueueType TEXT,
    RouteToTargetUserName TEXT, RouteToTargetNumber TEXT, Classification TEXT, TerminationReason TEXT);

CREATE TABLE IvrCdrIvrServices (Id INTEGER PRIMARY KEY, Name TEXT);
CREATE TABLE IvrCdrBehaviours (Id TEXT PRIMARY KEY, Name TEXT, Type TEXT, IvrServiceId INTEGER);
CREATE TABLE IvrCdrNodes (Id INTEGER PRIMARY KEY, Name TEXT);
CREATE TABLE IvrCdr (Id TEXT PRIMARY KEY, Start TEXT, [End] TEXT, Duration INTEGER, CallId TEXT,
    CallerNumber TEXT, CallerName TEXT, CalledNumber TEXT, RedirectingNumber TEXT, RedirectingName TEXT,
    LastTransferDestination TEXT, LastTransferRingDuration INTEGER, LastTransferAttempts INTEGER,
    TotalIvrCallsAtArrival INTEGER, IvrServiceCallsAtArrival INTEGER, AvailableLicensesAtArrival INTEGER,
    Iterations INTEGER, PreviousIterationId TEXT, FirstIterationId TEXT, Result TEXT, IvrCdrNodeId INTEGER,
    FirstBehaviourId TEXT);

-- Queue data: Queues.Type and QueueTargets.TargetType hold the numbers of SvQueueType and SvTargetType.
CREATE TABLE GlobalPermissions (UserName TEXT, Permission TEXT);
CREATE TABLE Queues (Label TEXT PRIMARY KEY, Type INTEGER);
CREATE TABLE QueueHistoryViewers (QueueLabel TEXT, UserName TEXT);
CREATE TABLE QueueTargets (QueueLabel TEXT, TargetType INTEGER, UserName TEXT, Extension TEXT);
CREATE TABLE DistributionListItems (UserName TEXT);
