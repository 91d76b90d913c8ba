-- Printing, reminders, approvals escalation and the exception engine the reminders reuse.
-- Columns as the SQL in Printing/**, Reminders/**, Approvals/** and the Api files they call reads and writes them.

-- Document templates (TemplatesApi, GarageDocPrint, GarageEstimatePrint, GarageInsurancePrint).
CREATE TABLE IF NOT EXISTS print_template (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE print_template ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE print_template ADD COLUMN IF NOT EXISTS doc_type text;
ALTER TABLE print_template ADD COLUMN IF NOT EXISTS kind text NOT NULL DEFAULT 'DOCUMENT';
ALTER TABLE print_template ADD COLUMN IF NOT EXISTS name text;
ALTER TABLE print_template ADD COLUMN IF NOT EXISTS layout jsonb;
ALTER TABLE print_template ADD COLUMN IF NOT EXISTS is_default boolean NOT NULL DEFAULT false;
ALTER TABLE print_template ADD COLUMN IF NOT EXISTS is_system boolean NOT NULL DEFAULT false;
ALTER TABLE print_template ADD COLUMN IF NOT EXISTS version integer NOT NULL DEFAULT 1;
ALTER TABLE print_template ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE print_template ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE print_template ADD COLUMN IF NOT EXISTS created_at timestamptz NOT NULL DEFAULT now();
ALTER TABLE print_template ADD COLUMN IF NOT EXISTS updated_at timestamptz NOT NULL DEFAULT now();
-- A layout's identity is (kind, doc type, name) within its company (TemplatesApi names it print_template_name_uq).
CREATE UNIQUE INDEX IF NOT EXISTS print_template_name_uq
    ON print_template (COALESCE(company_id, '00000000-0000-0000-0000-000000000000'::uuid), kind, COALESCE(doc_type, ''), name)
    WHERE NOT is_deleted;

-- Saved versions of a template (TemplateVersionsApi reads them; every insert or layout change of a template adds one).
CREATE TABLE IF NOT EXISTS print_template_version (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE print_template_version ADD COLUMN IF NOT EXISTS template_id uuid;
ALTER TABLE print_template_version ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE print_template_version ADD COLUMN IF NOT EXISTS version integer NOT NULL DEFAULT 1;
ALTER TABLE print_template_version ADD COLUMN IF NOT EXISTS name text;
ALTER TABLE print_template_version ADD COLUMN IF NOT EXISTS layout jsonb;
ALTER TABLE print_template_version ADD COLUMN IF NOT EXISTS saved_by uuid;
ALTER TABLE print_template_version ADD COLUMN IF NOT EXISTS saved_at timestamptz NOT NULL DEFAULT now();
ALTER TABLE print_template_version ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
CREATE INDEX IF NOT EXISTS print_template_version_template_ix ON print_template_version (template_id, version);

CREATE OR REPLACE FUNCTION print_template_keep_version() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
    IF TG_OP = 'INSERT' OR NEW.layout IS DISTINCT FROM OLD.layout OR NEW.version IS DISTINCT FROM OLD.version THEN
        INSERT INTO print_template_version (template_id, company_id, version, name, layout, saved_by)
        VALUES (NEW.id, NEW.company_id, NEW.version, NEW.name, NEW.layout, NEW.updated_by);
    END IF;
    RETURN NEW;
END $$;
DROP TRIGGER IF EXISTS print_template_version_trg ON print_template;
CREATE TRIGGER print_template_version_trg AFTER INSERT OR UPDATE ON print_template
    FOR EACH ROW EXECUTE FUNCTION print_template_keep_version();

-- Template pinned per party or branch (TemplatesApi assignments).
CREATE TABLE IF NOT EXISTS print_template_assignment (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE print_template_assignment ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE print_template_assignment ADD COLUMN IF NOT EXISTS doc_type text;
ALTER TABLE print_template_assignment ADD COLUMN IF NOT EXISTS scope text;
ALTER TABLE print_template_assignment ADD COLUMN IF NOT EXISTS scope_id uuid;
ALTER TABLE print_template_assignment ADD COLUMN IF NOT EXISTS template_id uuid;
ALTER TABLE print_template_assignment ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE print_template_assignment ADD COLUMN IF NOT EXISTS updated_by uuid;
ALTER TABLE print_template_assignment ADD COLUMN IF NOT EXISTS updated_at timestamptz NOT NULL DEFAULT now();

-- Reminder rules per kind, the sent ledger, and personal reminders (ReminderEngine, RemindersApi).
CREATE TABLE IF NOT EXISTS reminder_rule (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE reminder_rule ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE reminder_rule ADD COLUMN IF NOT EXISTS kind text;
ALTER TABLE reminder_rule ADD COLUMN IF NOT EXISTS is_enabled boolean NOT NULL DEFAULT true;
ALTER TABLE reminder_rule ADD COLUMN IF NOT EXISTS lead_days integer NOT NULL DEFAULT 0;
ALTER TABLE reminder_rule ADD COLUMN IF NOT EXISTS repeat_days integer NOT NULL DEFAULT 0;
ALTER TABLE reminder_rule ADD COLUMN IF NOT EXISTS notify_roles text[];
ALTER TABLE reminder_rule ADD COLUMN IF NOT EXISTS notify_user_ids uuid[];
ALTER TABLE reminder_rule ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE reminder_rule ADD COLUMN IF NOT EXISTS updated_by uuid;
CREATE UNIQUE INDEX IF NOT EXISTS reminder_rule_company_kind_uq ON reminder_rule (company_id, kind);

CREATE TABLE IF NOT EXISTS reminder_sent (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE reminder_sent ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE reminder_sent ADD COLUMN IF NOT EXISTS kind text;
ALTER TABLE reminder_sent ADD COLUMN IF NOT EXISTS entity_key text;
ALTER TABLE reminder_sent ADD COLUMN IF NOT EXISTS first_sent_on date;
ALTER TABLE reminder_sent ADD COLUMN IF NOT EXISTS last_sent_on date;
ALTER TABLE reminder_sent ADD COLUMN IF NOT EXISTS sent_count integer NOT NULL DEFAULT 1;
ALTER TABLE reminder_sent ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
CREATE UNIQUE INDEX IF NOT EXISTS reminder_sent_key_uq ON reminder_sent (company_id, kind, entity_key);

CREATE TABLE IF NOT EXISTS personal_reminder (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE personal_reminder ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE personal_reminder ADD COLUMN IF NOT EXISTS user_id uuid;
ALTER TABLE personal_reminder ADD COLUMN IF NOT EXISTS remind_on date;
ALTER TABLE personal_reminder ADD COLUMN IF NOT EXISTS note text NOT NULL DEFAULT '';
ALTER TABLE personal_reminder ADD COLUMN IF NOT EXISTS is_done boolean NOT NULL DEFAULT false;
ALTER TABLE personal_reminder ADD COLUMN IF NOT EXISTS notified_at timestamptz;
ALTER TABLE personal_reminder ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE personal_reminder ADD COLUMN IF NOT EXISTS created_at timestamptz NOT NULL DEFAULT now();
ALTER TABLE personal_reminder ADD COLUMN IF NOT EXISTS updated_by uuid;

-- Approval escalation reads the time of the last action on a request.
ALTER TABLE approval_action ADD COLUMN IF NOT EXISTS acted_at timestamptz NOT NULL DEFAULT now();
ALTER TABLE approval_action ADD COLUMN IF NOT EXISTS delegated_to uuid;

-- Exception engine (ExceptionEngineApi; the overdue-invoice reminder reuses its overdue_ar binding).
CREATE TABLE IF NOT EXISTS exception_rule (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE exception_rule ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE exception_rule ADD COLUMN IF NOT EXISTS code text;
ALTER TABLE exception_rule ADD COLUMN IF NOT EXISTS name text;
ALTER TABLE exception_rule ADD COLUMN IF NOT EXISTS category text;
ALTER TABLE exception_rule ADD COLUMN IF NOT EXISTS expression_key text;
ALTER TABLE exception_rule ADD COLUMN IF NOT EXISTS threshold jsonb;
ALTER TABLE exception_rule ADD COLUMN IF NOT EXISTS severity text;
ALTER TABLE exception_rule ADD COLUMN IF NOT EXISTS owner_user_id uuid;
ALTER TABLE exception_rule ADD COLUMN IF NOT EXISTS is_active boolean NOT NULL DEFAULT true;
ALTER TABLE exception_rule ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
-- One rule per binding the engine evaluates, with the thresholds it reads when none is set ("days" and
-- "minAed" 0; margin_decline 3 months, cost_up_price_flat a 5% cost rise). A rule already present is left alone.
INSERT INTO exception_rule (company_id, code, name, category, expression_key, threshold, severity)
SELECT c.id, upper(r.k), r.name, r.category, r.k, r.threshold::jsonb, r.severity
FROM company c
CROSS JOIN (VALUES
  ('sale_below_cost', 'Sale below cost', 'MARGIN', '{}', 'HIGH'),
  ('discount_over_cap', 'Discount over the policy cap', 'MARGIN', '{"minAed": 0}', 'MEDIUM'),
  ('credit_limit', 'Customer over credit limit', 'CREDIT', '{}', 'HIGH'),
  ('dead_stock', 'Dead stock', 'STOCK', '{"days": 0}', 'LOW'),
  ('customer_silent', 'Customer gone silent', 'SALES', '{"days": 0}', 'LOW'),
  ('overdue_ar', 'Overdue receivable', 'CREDIT', '{"days": 0}', 'HIGH'),
  ('negative_stock', 'Negative stock', 'STOCK', '{}', 'HIGH'),
  ('below_min_price', 'Sold below minimum price', 'MARGIN', '{}', 'MEDIUM'),
  ('cash_in_transit', 'Cash in transit not cleared', 'CASH', '{"days": 0}', 'MEDIUM'),
  ('batch_expiring', 'Batch expiring', 'STOCK', '{"days": 0}', 'MEDIUM'),
  ('margin_decline', 'Falling category margin', 'MARGIN', '{"days": 3}', 'MEDIUM'),
  ('cost_up_price_flat', 'Cost up, price flat', 'MARGIN', '{"minAed": 5}', 'MEDIUM'),
  ('rcm_expiring', 'RCM declaration expiring', 'TAX', '{"days": 0}', 'LOW'),
  ('amort_due', 'Amortisation due', 'ACCOUNTING', '{}', 'MEDIUM')
) AS r(k, name, category, threshold, severity)
WHERE NOT c.is_deleted
  AND NOT EXISTS (SELECT 1 FROM exception_rule x WHERE x.company_id = c.id AND x.expression_key = r.k AND NOT x.is_deleted);

CREATE TABLE IF NOT EXISTS exception_owner_rule (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE exception_owner_rule ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE exception_owner_rule ADD COLUMN IF NOT EXISTS category text;
ALTER TABLE exception_owner_rule ADD COLUMN IF NOT EXISTS owner_user_id uuid;
ALTER TABLE exception_owner_rule ADD COLUMN IF NOT EXISTS route_to_salesman boolean NOT NULL DEFAULT false;
ALTER TABLE exception_owner_rule ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;

CREATE TABLE IF NOT EXISTS exception_instance (id uuid PRIMARY KEY DEFAULT gen_random_uuid());
ALTER TABLE exception_instance ADD COLUMN IF NOT EXISTS company_id uuid;
ALTER TABLE exception_instance ADD COLUMN IF NOT EXISTS rule_id uuid;
ALTER TABLE exception_instance ADD COLUMN IF NOT EXISTS entity_type text;
ALTER TABLE exception_instance ADD COLUMN IF NOT EXISTS entity_id uuid;
ALTER TABLE exception_instance ADD COLUMN IF NOT EXISTS entity_label text;
ALTER TABLE exception_instance ADD COLUMN IF NOT EXISTS amount_at_stake numeric NOT NULL DEFAULT 0;
ALTER TABLE exception_instance ADD COLUMN IF NOT EXISTS detail jsonb;
ALTER TABLE exception_instance ADD COLUMN IF NOT EXISTS dedupe_key text;
ALTER TABLE exception_instance ADD COLUMN IF NOT EXISTS owner_user_id uuid;
ALTER TABLE exception_instance ADD COLUMN IF NOT EXISTS status text NOT NULL DEFAULT 'OPEN';
ALTER TABLE exception_instance ADD COLUMN IF NOT EXISTS note text;
ALTER TABLE exception_instance ADD COLUMN IF NOT EXISTS detected_at timestamptz NOT NULL DEFAULT now();
ALTER TABLE exception_instance ADD COLUMN IF NOT EXISTS resolved_at timestamptz;
ALTER TABLE exception_instance ADD COLUMN IF NOT EXISTS resolved_by uuid;
ALTER TABLE exception_instance ADD COLUMN IF NOT EXISTS is_deleted boolean NOT NULL DEFAULT false;
ALTER TABLE exception_instance ADD COLUMN IF NOT EXISTS updated_by uuid;
CREATE UNIQUE INDEX IF NOT EXISTS exception_instance_dedupe_uq ON exception_instance (company_id, dedupe_key);
