-- Reports (issue 6): columns the report SQL reads that no earlier migration adds.
-- LedgerBooksApi.BillsAsync: the bill's LPO number/date and the party's default salesman.
ALTER TABLE doc ADD COLUMN IF NOT EXISTS lpo_no text;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS lpo_date date;
ALTER TABLE party ADD COLUMN IF NOT EXISTS salesman_id uuid;
