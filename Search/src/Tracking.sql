-- The rows that Tracking.cs saves: one table for each kind of Info, and the procedure that saves
-- it, which returns the new row's ID. RequestID is the ID of the search engine request that
-- found a document.

CREATE TABLE TrackingInfo (
	ID serial PRIMARY KEY,
	RequestID integer,
	SearchID integer,
	Created timestamp,
	Submitted timestamp,
	Responded timestamp,
	Finished timestamp,
	Processed timestamp,
	SuccessfullyFetched boolean,
	BytesFetched bigint,
	URL text
);

CREATE TABLE TrackingQueryInfo (LIKE TrackingInfo INCLUDING ALL, SourceName text, Query text, Iteration integer);

CREATE TABLE TrackingDocumentInfo (LIKE TrackingInfo INCLUDING ALL, FullPlagiarismRating integer, AdjustedPlagiarismRating integer);

CREATE FUNCTION TrackingInfoSave(integer, integer, timestamp, timestamp, timestamp, timestamp, timestamp,
	boolean, bigint, text) RETURNS integer AS $$
	INSERT INTO TrackingInfo (RequestID, SearchID, Created, Submitted, Responded, Finished, Processed,
		SuccessfullyFetched, BytesFetched, URL)
	VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10) RETURNING ID;
$$ LANGUAGE sql;

CREATE FUNCTION TrackingQueryInfoSave(integer, integer, timestamp, timestamp, timestamp, timestamp, timestamp,
	boolean, bigint, text, text, integer, text) RETURNS integer AS $$
	INSERT INTO TrackingQueryInfo (RequestID, SearchID, Created, Submitted, Responded, Finished, Processed,
		SuccessfullyFetched, BytesFetched, SourceName, Query, Iteration, URL)
	VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13) RETURNING ID;
$$ LANGUAGE sql;

CREATE FUNCTION TrackingDocumentInfoSave(integer, integer, timestamp, timestamp, timestamp, timestamp, timestamp,
	boolean, bigint, text, integer, integer) RETURNS integer AS $$
	INSERT INTO TrackingDocumentInfo (RequestID, SearchID, Created, Submitted, Responded, Finished, Processed,
		SuccessfullyFetched, BytesFetched, URL, FullPlagiarismRating, AdjustedPlagiarismRating)
	VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12) RETURNING ID;
$$ LANGUAGE sql;
