-- Reports: columns the report SQL reads that no earlier migration adds.
-- LedgerBooksApi.BillsAsync: the bill's LPO number/date and the party's default salesman.
ALTER TABLE doc ADD COLUMN IF NOT EXISTS lpo_no text;
ALTER TABLE doc ADD COLUMN IF NOT EXISTS lpo_date date;
ALTER TABLE party ADD COLUMN IF NOT EXISTS salesman_id uuid;
-- Statement, stock, trade, tax and analysis books: columns and tables their SQL reads.
ALTER TABLE gl_entry ADD COLUMN IF NOT EXISTS row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq');
ALTER TABLE vat_entry ADD COLUMN IF NOT EXISTS row_version bigint NOT NULL DEFAULT nextval('talroria_row_version_seq');
ALTER TABLE item ADD COLUMN IF NOT EXISTS minimum_stock numeric;
ALTER TABLE item ADD COLUMN IF NOT EXISTS maximum_stock numeric;
ALTER TABLE item ADD COLUMN IF NOT EXISTS min_price numeric;
ALTER TABLE item_brand ADD COLUMN IF NOT EXISTS code text;
ALTER TABLE price_list ADD COLUMN IF NOT EXISTS kind text;
ALTER TABLE price_list ADD COLUMN IF NOT EXISTS is_default boolean NOT NULL DEFAULT false;
ALTER TABLE price_list ADD COLUMN IF NOT EXISTS is_active boolean NOT NULL DEFAULT true;
ALTER TABLE tax_code ADD COLUMN IF NOT EXISTS name text;
ALTER TABLE warehouse ADD COLUMN IF NOT EXISTS name text;
ALTER TABLE warehouse ADD COLUMN IF NOT EXISTS branch_id uuid;
CREATE TABLE IF NOT EXISTS bank_account (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE bank_account ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE bank_account ADD COLUMN IF NOT EXISTS gl_account_id uuid;
ALTER TABLE bank_account ADD COLUMN IF NOT EXISTS account_no text;
ALTER TABLE bank_account ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
CREATE TABLE IF NOT EXISTS item_alt_code (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE item_alt_code ADD COLUMN IF NOT EXISTS item_id uuid;
ALTER TABLE item_alt_code ADD COLUMN IF NOT EXISTS code text;
ALTER TABLE item_alt_code ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
CREATE TABLE IF NOT EXISTS item_barcode (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE item_barcode ADD COLUMN IF NOT EXISTS item_id uuid;
ALTER TABLE item_barcode ADD COLUMN IF NOT EXISTS barcode text;
ALTER TABLE item_barcode ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
CREATE TABLE IF NOT EXISTS territory (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE territory ADD COLUMN IF NOT EXISTS code text;
ALTER TABLE price_list_rate ADD COLUMN IF NOT EXISTS rate numeric;
ALTER TABLE price_list_rate ADD COLUMN IF NOT EXISTS uom_id uuid;
ALTER TABLE price_list_rate ADD COLUMN IF NOT EXISTS min_qty numeric;
ALTER TABLE price_list_rate ADD COLUMN IF NOT EXISTS valid_from date;
ALTER TABLE payment_mode ADD COLUMN IF NOT EXISTS code text;
ALTER TABLE asset_category ADD COLUMN IF NOT EXISTS name text;
