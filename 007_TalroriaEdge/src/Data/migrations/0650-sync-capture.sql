-- Sync change capture: every write to a synced table (one with id, company_id and row_version, the
-- tables SyncApi snapshots) adds a change_log row that GET sync/changes pages through. The
-- local-only tables SyncApi withholds from the feed are not captured.
CREATE OR REPLACE FUNCTION talroria_capture_change() RETURNS trigger LANGUAGE plpgsql AS $$
BEGIN
  INSERT INTO change_log (table_name, row_id, op)
  VALUES (TG_TABLE_NAME, CASE WHEN TG_OP = 'DELETE' THEN OLD.id ELSE NEW.id END::text, TG_OP);
  RETURN NULL;
END $$;

DO $$
DECLARE
  t text;
BEGIN
  FOR t IN
    SELECT c_id.table_name
    FROM information_schema.columns c_id
    JOIN information_schema.tables tb ON tb.table_schema = c_id.table_schema AND tb.table_name = c_id.table_name
                                     AND tb.table_type = 'BASE TABLE'
    JOIN information_schema.columns c_rv ON c_rv.table_schema = c_id.table_schema AND c_rv.table_name = c_id.table_name
                                        AND c_rv.column_name = 'row_version'
    JOIN information_schema.columns c_co ON c_co.table_schema = c_id.table_schema AND c_co.table_name = c_id.table_name
                                        AND c_co.column_name = 'company_id'
    WHERE c_id.table_schema = 'public' AND c_id.column_name = 'id'
      AND c_id.table_name NOT IN ('audit_log', 'license_cache', 'sync_conflict',
                                  'sync_device', 'sync_outbox_receipt', 'project_readiness_item',
                                  'device', 'seat_lease', 'error_log', 'backup_run',
                                  'garage_import_row', 'change_log')
    ORDER BY c_id.table_name
  LOOP
    EXECUTE format('DROP TRIGGER IF EXISTS %I ON %I', 'trg_' || t || '_change_log', t);
    EXECUTE format('CREATE TRIGGER %I AFTER INSERT OR UPDATE OR DELETE ON %I FOR EACH ROW EXECUTE FUNCTION talroria_capture_change()',
                   'trg_' || t || '_change_log', t);
  END LOOP;
END $$;
