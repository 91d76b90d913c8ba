-- Masters, HR and payroll: column types the reading rows expect.

-- Company profile (Api/CompanyApi.cs) reads fiscal_start into CompanyProfileDto.FiscalStart, a short (month 1-12).
DO $$
BEGIN
  IF (SELECT data_type FROM information_schema.columns
      WHERE table_schema = current_schema() AND table_name = 'company' AND column_name = 'fiscal_start') = 'integer' THEN
    ALTER TABLE company ALTER COLUMN fiscal_start TYPE smallint;
  END IF;
END $$;

-- Employee advances (Api/PayrollApi.cs, Api/HrApi.cs, Api/HrPayroll.cs): recovery_start and paused_until are payroll
-- periods 'YYYY-MM' (written from NormalizePeriodOrNull, compared with @Period, read as strings); leave days may be
-- fractional (LeaveRequestDto.Days is a decimal, rounded to 2 places on save).
DO $$
BEGIN
  IF (SELECT data_type FROM information_schema.columns
      WHERE table_schema = current_schema() AND table_name = 'employee_advance' AND column_name = 'recovery_start') = 'date' THEN
    ALTER TABLE employee_advance ALTER COLUMN recovery_start TYPE text USING to_char(recovery_start, 'YYYY-MM');
  END IF;
  IF (SELECT data_type FROM information_schema.columns
      WHERE table_schema = current_schema() AND table_name = 'employee_advance' AND column_name = 'paused_until') = 'date' THEN
    ALTER TABLE employee_advance ALTER COLUMN paused_until TYPE text USING to_char(paused_until, 'YYYY-MM');
  END IF;
  IF (SELECT data_type FROM information_schema.columns
      WHERE table_schema = current_schema() AND table_name = 'leave_request' AND column_name = 'days') = 'integer' THEN
    ALTER TABLE leave_request ALTER COLUMN days TYPE numeric;
  END IF;
END $$;

-- Import runs (Api/ImportApi.cs, CreatedByRunAsync) accept a row as CREATED only when the record's id sorts at or after
-- the run's id on the first 48 bits: ids that begin with their creation time. The run and the records an import
-- creates take time-ordered ids (uuid_generate_v7, 0200) so that a record made after the run starts is its own.
ALTER TABLE import_batch ALTER COLUMN id SET DEFAULT uuid_generate_v7();
DO $$
DECLARE t text;
BEGIN
  FOREACH t IN ARRAY ARRAY['party', 'item', 'account', 'item_group', 'item_category', 'payment_term', 'cost_center',
                           'bank_account', 'territory', 'price_list', 'uom', 'doc'] LOOP
    IF EXISTS (SELECT 1 FROM information_schema.columns
               WHERE table_schema = current_schema() AND table_name = t AND column_name = 'id' AND data_type = 'uuid') THEN
      EXECUTE format('ALTER TABLE %I ALTER COLUMN id SET DEFAULT uuid_generate_v7()', t);
    END IF;
  END LOOP;
END $$;
-- A run starts RUNNING (AddRowsAsync and RollbackAsync read the status; StartAsync inserts without one) at its start time.
ALTER TABLE import_batch ALTER COLUMN status SET DEFAULT 'RUNNING';
ALTER TABLE import_batch ALTER COLUMN started_at SET DEFAULT now();

-- Carry-over exceptions (Api/MigrationApi*.cs): intake inserts without a status and the queue works on OPEN items
-- (refresh, correct, skip, summary); the post path counts attempts up from nothing.
ALTER TABLE migration_exception ALTER COLUMN status SET DEFAULT 'OPEN';
ALTER TABLE migration_exception ALTER COLUMN attempt_count SET DEFAULT 0;
