-- The append-only guards DataResetService lifts and restores around a reset (the trigger names it
-- disables and enables). Ledger rows and history rows are never deleted and, once written, never
-- change; the only later stamps are the VAT return link on vat_entry and the bookkeeping columns.
-- The imported legacy history may be withdrawn (soft-deleted and marked rolled back), not removed.
CREATE OR REPLACE FUNCTION talroria_append_only() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  IF TG_OP = 'DELETE' THEN
    RAISE EXCEPTION '% is append-only: rows are not deleted', TG_TABLE_NAME;
  END IF;
  IF (to_jsonb(NEW) - ARRAY['return_id', 'updated_at', 'updated_by', 'row_version'])
     IS DISTINCT FROM (to_jsonb(OLD) - ARRAY['return_id', 'updated_at', 'updated_by', 'row_version']) THEN
    RAISE EXCEPTION '% is append-only: written rows are not changed', TG_TABLE_NAME;
  END IF;
  RETURN NEW;
END $$;

CREATE OR REPLACE FUNCTION talroria_history_guard() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  IF TG_OP = 'DELETE' THEN
    RAISE EXCEPTION '% keeps its rows: withdraw them instead of deleting', TG_TABLE_NAME;
  END IF;
  IF (to_jsonb(NEW) - ARRAY['is_deleted', 'rolled_back_at', 'rolled_back_by', 'updated_at', 'updated_by', 'row_version'])
     IS DISTINCT FROM (to_jsonb(OLD) - ARRAY['is_deleted', 'rolled_back_at', 'rolled_back_by', 'updated_at', 'updated_by', 'row_version']) THEN
    RAISE EXCEPTION '% keeps its rows: only a withdrawal changes them', TG_TABLE_NAME;
  END IF;
  RETURN NEW;
END $$;

DO $$
DECLARE
  g record;
BEGIN
  FOR g IN SELECT * FROM (VALUES
      ('gl_entry', 'talroria_append_only', 'talroria_append_only'),
      ('stock_ledger', 'talroria_append_only', 'talroria_append_only'),
      ('vat_entry', 'talroria_append_only', 'talroria_append_only'),
      ('approval_action', 'trg_approval_action_append_only', 'talroria_append_only'),
      ('doc_workflow_history', 'trg_doc_workflow_history_append_only', 'talroria_append_only'),
      ('garage_vehicle_reading', 'trg_garage_vehicle_reading_append_only', 'talroria_append_only'),
      ('garage_estimate_revision', 'trg_garage_estimate_revision_append_only', 'talroria_append_only'),
      ('garage_estimate_revision_line', 'trg_garage_estimate_revision_line_append_only', 'talroria_append_only'),
      ('garage_line_approval', 'trg_garage_line_approval_append_only', 'talroria_append_only'),
      ('garage_release', 'trg_garage_release_append_only', 'talroria_append_only'),
      ('garage_checklist_template_version', 'trg_garage_checklist_template_version_append_only', 'talroria_append_only'),
      ('garage_checklist_template_section', 'trg_garage_checklist_template_section_append_only', 'talroria_append_only'),
      ('garage_checklist_template_item', 'trg_garage_checklist_template_item_append_only', 'talroria_append_only'),
      ('garage_job_checklist_answer', 'trg_garage_job_checklist_answer_append_only', 'talroria_append_only'),
      ('garage_work_event', 'trg_garage_work_event_append_only', 'talroria_append_only'),
      ('garage_history_legacy', 'trg_garage_history_legacy_guard', 'talroria_history_guard'),
      ('garage_history_legacy_line', 'trg_garage_history_legacy_line_guard', 'talroria_history_guard')
    ) AS v(tbl, trg, fn)
  LOOP
    IF to_regclass(g.tbl) IS NOT NULL AND NOT EXISTS (
        SELECT 1 FROM pg_trigger t WHERE t.tgrelid = to_regclass(g.tbl) AND t.tgname = g.trg) THEN
      EXECUTE format('CREATE TRIGGER %I BEFORE UPDATE OR DELETE ON %I FOR EACH ROW EXECUTE FUNCTION %I()',
                     g.trg, g.tbl, g.fn);
    END IF;
  END LOOP;
END $$;
