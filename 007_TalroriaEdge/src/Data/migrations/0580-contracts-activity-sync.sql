-- Service contracts, card settlements, sales activity, commission, van and sync: columns and types the
-- handlers use that no earlier step gives them.

-- Visit complete (Api/ServiceContractsApi.25.cs) keeps the customer's typed name (ScCompleteRequest.SignedBy, a string)
-- in customer_signed_by; a uuid column left by an earlier step becomes text. The position taken at completion is kept
-- only where none is recorded (COALESCE(check_in_lat, @Lat)), so the columns start empty rather than at 0.
DO $$
BEGIN
  IF (SELECT data_type FROM information_schema.columns
      WHERE table_schema = current_schema() AND table_name = 'sc_visit' AND column_name = 'customer_signed_by') = 'uuid' THEN
    ALTER TABLE sc_visit ALTER COLUMN customer_signed_by TYPE text USING customer_signed_by::text;
  END IF;
END $$;
ALTER TABLE sc_visit ALTER COLUMN check_in_lat DROP DEFAULT;
ALTER TABLE sc_visit ALTER COLUMN check_in_lng DROP DEFAULT;

-- Sales activity enquiries (Api/SalesActivityApi.6.cs writes Priority upper-cased, 'NORMAL' by default; the list and
-- the analysis compare q.priority with text): an integer column left by an earlier step becomes text.
DO $$
BEGIN
  IF (SELECT data_type FROM information_schema.columns
      WHERE table_schema = current_schema() AND table_name = 'sa_enquiry' AND column_name = 'priority') = 'integer' THEN
    ALTER TABLE sa_enquiry ALTER COLUMN priority TYPE text USING priority::text;
  END IF;
END $$;

-- Sales activity visits (Api/SalesActivityApi.Written.cs) find a replayed post by client_uuid = @U with
-- SaVisitRequest.ClientUuid, a Guid: a text column left by an earlier step becomes uuid.
DO $$
BEGIN
  IF (SELECT data_type FROM information_schema.columns
      WHERE table_schema = current_schema() AND table_name = 'sa_visit' AND column_name = 'client_uuid') = 'text' THEN
    ALTER TABLE sa_visit ALTER COLUMN client_uuid TYPE uuid
      USING CASE WHEN client_uuid ~* '^[0-9a-f]{8}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{4}-[0-9a-f]{12}$' THEN client_uuid::uuid END;
  END IF;
END $$;

-- A new enquiry (Api/SalesActivityApi.6.cs) is inserted without a status and logged as CREATED → NEW; the list, the
-- open/overdue flags and the quotation step (NEW/UNDER_REVIEW → QUOTATION_REQUESTED) read it as NEW, with no follow-ups yet.
ALTER TABLE sa_enquiry ALTER COLUMN status SET DEFAULT 'NEW';
ALTER TABLE sa_enquiry ALTER COLUMN status_changed_at SET DEFAULT now();
ALTER TABLE sa_enquiry ALTER COLUMN follow_up_count SET DEFAULT 0;
