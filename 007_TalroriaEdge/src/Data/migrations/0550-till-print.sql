-- Till and print jobs.
-- Payment modes (Api/PaymentModesApi.cs reads them into PaymentModeDto: RequiresRef bool, DisplayOrder int):
-- a text requires_ref left by an earlier step becomes the boolean the row and the tender check read, and
-- display_order is never null (a null failed the whole GET /payment-modes list).
DO $$
BEGIN
  IF (SELECT data_type FROM information_schema.columns
      WHERE table_schema = current_schema() AND table_name = 'payment_mode' AND column_name = 'requires_ref') = 'text' THEN
    ALTER TABLE payment_mode ALTER COLUMN requires_ref DROP DEFAULT;
    ALTER TABLE payment_mode ALTER COLUMN requires_ref TYPE boolean
      USING lower(coalesce(requires_ref, '')) IN ('true', 't', '1', 'yes', 'y');
    ALTER TABLE payment_mode ALTER COLUMN requires_ref SET DEFAULT false;
    ALTER TABLE payment_mode ALTER COLUMN requires_ref SET NOT NULL;
  END IF;
END $$;
UPDATE payment_mode SET display_order = 0 WHERE display_order IS NULL;
ALTER TABLE payment_mode ALTER COLUMN display_order SET DEFAULT 0;
ALTER TABLE payment_mode ALTER COLUMN display_order SET NOT NULL;

-- A till approval (Api/PosEventsApi.ApproveAsync) and a paid-in/out (Api/PosCashApi.RecordMovementAsync) are written
-- without occurred_at and read back by it (the grant's 48-hour check, the movement list and X report, the event
-- log's date filter): the moment they are written is the column's default, as the other logs keep theirs.
UPDATE pos_event SET occurred_at = created_at WHERE occurred_at IS NULL;
ALTER TABLE pos_event ALTER COLUMN occurred_at SET DEFAULT now();
ALTER TABLE pos_event ALTER COLUMN occurred_at SET NOT NULL;
UPDATE pos_cash_movement SET occurred_at = created_at WHERE occurred_at IS NULL;
ALTER TABLE pos_cash_movement ALTER COLUMN occurred_at SET DEFAULT now();
ALTER TABLE pos_cash_movement ALTER COLUMN occurred_at SET NOT NULL;

-- The books' day end (Api/BusinessDayEndApi.CloseAsync) and the branch day close (Api/DayEndApi.RunAsync) insert
-- their row without status / closed_at and then find it by status = 'CLOSED' and show closed_at: a close is
-- CLOSED, at the moment it is written, unless a reopen says otherwise.
UPDATE business_day_close SET status = 'CLOSED' WHERE status IS NULL;
UPDATE business_day_close SET closed_at = created_at WHERE closed_at IS NULL;
ALTER TABLE business_day_close ALTER COLUMN status SET DEFAULT 'CLOSED';
ALTER TABLE business_day_close ALTER COLUMN closed_at SET DEFAULT now();
UPDATE day_close SET closed_at = created_at WHERE closed_at IS NULL;
ALTER TABLE day_close ALTER COLUMN closed_at SET DEFAULT now();

-- A paid-in/out is inserted without status and moved on by "WHERE status = 'PENDING'" once its journal posts
-- (Api/PosCashApi.RecordMovementAsync); the shift's list and X report read only POSTED ones. A new movement is PENDING.
UPDATE pos_cash_movement SET status = 'PENDING' WHERE status IS NULL;
ALTER TABLE pos_cash_movement ALTER COLUMN status SET DEFAULT 'PENDING';
