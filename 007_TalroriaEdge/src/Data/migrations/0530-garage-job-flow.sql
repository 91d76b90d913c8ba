-- The garage job-card flow (job → approval → invoice → day close): the schema it reads and writes.

-- A line approval's batch is the Guid the estimate service writes (GarageEstimateService: BatchId = batchId)
-- and the approval reader reads back (ServiceApprovalReader: a.batch_key AS BatchId, a Guid); a text column left
-- by 0200 becomes uuid.
DO $$
BEGIN
  IF (SELECT data_type FROM information_schema.columns
      WHERE table_schema = current_schema() AND table_name = 'garage_line_approval' AND column_name = 'batch_key') = 'text' THEN
    ALTER TABLE garage_line_approval ALTER COLUMN batch_key TYPE uuid
      USING CASE WHEN batch_key ~* '^[0-9a-f-]{36}$' THEN batch_key::uuid END;
  END IF;
END $$;

-- A decision's recorded time: the approval insert (GarageEstimateService) leaves it to the column, and the reader
-- takes a line's latest decision by recorded_at DESC; 0200 gave it no default, so every decision read as unrecorded.
ALTER TABLE garage_line_approval ALTER COLUMN recorded_at SET DEFAULT clock_timestamp();
