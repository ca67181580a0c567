namespace MelreVo;

public sealed partial class LocalSecureStore
{
    /// <summary>
    /// The tables the store reads and writes, with the keys its INSERT OR IGNORE and ON CONFLICT
    /// statements rely on. Every encrypted_* column holds Protect output. Created only when
    /// missing, so reopening an existing workspace keeps its rows.
    /// </summary>
    private const string SchemaSql = """
        CREATE TABLE IF NOT EXISTS cache_versions (
            scope_key TEXT NOT NULL,
            area TEXT NOT NULL,
            version TEXT NOT NULL,
            updated_utc TEXT NOT NULL,
            PRIMARY KEY (scope_key, area)
        );
        CREATE TABLE IF NOT EXISTS device_registration (
            id INTEGER PRIMARY KEY,
            device_id TEXT NOT NULL DEFAULT '',
            encrypted_device_secret TEXT NOT NULL DEFAULT '',
            is_registered INTEGER NOT NULL DEFAULT 0,
            registration_exempt INTEGER NOT NULL DEFAULT 0,
            first_setup_pending INTEGER NOT NULL DEFAULT 0,
            business_id INTEGER NOT NULL DEFAULT 0,
            location_id INTEGER NOT NULL DEFAULT 0,
            business_name TEXT NOT NULL DEFAULT '',
            location_name TEXT NOT NULL DEFAULT '',
            registration_generation INTEGER NOT NULL DEFAULT 0,
            offline_valid_until TEXT NOT NULL DEFAULT '',
            encrypted_store_identity TEXT NOT NULL DEFAULT '',
            updated_utc TEXT NOT NULL DEFAULT ''
        );
        CREATE TABLE IF NOT EXISTS fitment_audit_queue (
            event_id TEXT PRIMARY KEY,
            business_date TEXT NOT NULL,
            category_code TEXT NOT NULL,
            vehicle_id INTEGER,
            ready_to_upload INTEGER NOT NULL DEFAULT 0,
            encrypted_payload TEXT NOT NULL,
            retry_count INTEGER NOT NULL DEFAULT 0,
            last_error TEXT NOT NULL DEFAULT '',
            created_utc TEXT NOT NULL,
            updated_utc TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS local_authoritative_order_maps (
            scope_hash TEXT NOT NULL,
            server_order_id INTEGER NOT NULL,
            local_order_id INTEGER NOT NULL,
            local_order_key TEXT NOT NULL,
            PRIMARY KEY (scope_hash, server_order_id),
            UNIQUE (scope_hash, local_order_id)
        );
        CREATE TABLE IF NOT EXISTS local_eod_adjustments (
            scope_hash TEXT NOT NULL,
            event_key TEXT NOT NULL,
            encrypted_json TEXT NOT NULL,
            occurred_utc TEXT NOT NULL,
            PRIMARY KEY (scope_hash, event_key)
        );
        CREATE TABLE IF NOT EXISTS local_eod_sales (
            scope_hash TEXT NOT NULL,
            order_key TEXT NOT NULL,
            encrypted_json TEXT NOT NULL,
            closed_utc TEXT NOT NULL,
            PRIMARY KEY (scope_hash, order_key)
        );
        CREATE TABLE IF NOT EXISTS local_eod_terminal_intents (
            scope_hash TEXT NOT NULL,
            order_key TEXT NOT NULL,
            encrypted_json TEXT NOT NULL,
            status TEXT NOT NULL,
            created_utc TEXT NOT NULL,
            updated_utc TEXT NOT NULL,
            PRIMARY KEY (scope_hash, order_key)
        );
        CREATE TABLE IF NOT EXISTS local_fleet_accounts (
            local_id INTEGER PRIMARY KEY,
            client_key TEXT NOT NULL UNIQUE,
            server_id INTEGER,
            name TEXT NOT NULL,
            contact TEXT NOT NULL DEFAULT '',
            customer_id INTEGER,
            balance TEXT NOT NULL DEFAULT '0',
            profile_json TEXT,
            pending_sync INTEGER NOT NULL DEFAULT 0,
            last_error TEXT NOT NULL DEFAULT '',
            created_utc TEXT NOT NULL,
            updated_utc TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS local_preferences (
            preference_key TEXT PRIMARY KEY,
            encrypted_value TEXT NOT NULL,
            updated_utc TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS local_shift_projection_map (
            scope_hash TEXT NOT NULL,
            shift_key TEXT NOT NULL,
            server_shift_id INTEGER NOT NULL,
            server_row_number INTEGER,
            updated_utc TEXT,
            PRIMARY KEY (scope_hash, shift_key)
        );
        CREATE TABLE IF NOT EXISTS local_shift_retry_state (
            scope_hash TEXT NOT NULL,
            shift_key TEXT NOT NULL,
            revision INTEGER NOT NULL,
            attempts INTEGER NOT NULL DEFAULT 0,
            next_attempt_utc TEXT NOT NULL DEFAULT '',
            PRIMARY KEY (scope_hash, shift_key, revision)
        );
        CREATE TABLE IF NOT EXISTS local_store_shift_journal (
            id INTEGER PRIMARY KEY,
            scope_hash TEXT NOT NULL,
            shift_key TEXT NOT NULL,
            encrypted_json TEXT NOT NULL,
            state TEXT NOT NULL,
            updated_utc TEXT NOT NULL,
            synced_revision INTEGER NOT NULL DEFAULT 0
        );
        CREATE TABLE IF NOT EXISTS local_terminal_payment_evidence (
            scope_hash TEXT NOT NULL,
            request_hash TEXT NOT NULL,
            encrypted_json TEXT NOT NULL,
            state TEXT NOT NULL,
            updated_utc TEXT NOT NULL,
            PRIMARY KEY (scope_hash, request_hash)
        );
        CREATE TABLE IF NOT EXISTS local_vehicles (
            server_id INTEGER PRIMARY KEY,
            display_name TEXT,
            plate TEXT,
            plate_state TEXT,
            license_number TEXT,
            vin TEXT,
            ink TEXT,
            odometer INTEGER
        );
        CREATE TABLE IF NOT EXISTS offline_manager_pin_verifiers (
            base_url TEXT NOT NULL,
            business_name TEXT NOT NULL,
            location_name TEXT NOT NULL,
            user_id INTEGER NOT NULL,
            user_name TEXT NOT NULL,
            verifier TEXT NOT NULL,
            offline_valid_until TEXT NOT NULL,
            registration_generation INTEGER NOT NULL,
            updated_utc TEXT NOT NULL,
            PRIMARY KEY (base_url, business_name, location_name, user_id)
        );
        CREATE TABLE IF NOT EXISTS offline_orders (
            id INTEGER PRIMARY KEY,
            local_order_key TEXT NOT NULL,
            status TEXT NOT NULL,
            server_order_id INTEGER,
            encrypted_json TEXT NOT NULL,
            created_utc TEXT NOT NULL,
            updated_utc TEXT NOT NULL,
            synced_utc TEXT,
            last_error TEXT NOT NULL DEFAULT ''
        );
        CREATE TABLE IF NOT EXISTS offline_snapshots (
            scope_key TEXT PRIMARY KEY,
            encrypted_json TEXT NOT NULL,
            updated_utc TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS outbox_commands (
            id INTEGER PRIMARY KEY,
            idempotency_key TEXT NOT NULL,
            command_type TEXT NOT NULL,
            aggregate_type TEXT NOT NULL,
            aggregate_id TEXT NOT NULL,
            encrypted_payload TEXT NOT NULL,
            status TEXT NOT NULL,
            retry_count INTEGER NOT NULL DEFAULT 0,
            last_error TEXT NOT NULL DEFAULT '',
            created_utc TEXT NOT NULL,
            updated_utc TEXT NOT NULL,
            sent_utc TEXT
        );
        CREATE TABLE IF NOT EXISTS outbox_write_revisions (
            outbox_id INTEGER PRIMARY KEY,
            revision INTEGER NOT NULL
        );
        CREATE TABLE IF NOT EXISTS response_cache (
            cache_key TEXT PRIMARY KEY,
            profile_key TEXT,
            action TEXT NOT NULL,
            encrypted_json TEXT NOT NULL,
            created_utc TEXT NOT NULL,
            expires_utc TEXT NOT NULL,
            saved_utc TEXT,
            request_json TEXT,
            response_json TEXT
        );
        CREATE TABLE IF NOT EXISTS sync_conflicts (
            id INTEGER PRIMARY KEY,
            entity_type TEXT NOT NULL,
            entity_key TEXT NOT NULL,
            conflict_code TEXT NOT NULL DEFAULT '',
            message TEXT NOT NULL DEFAULT '',
            encrypted_payload TEXT NOT NULL DEFAULT '',
            retry_count INTEGER NOT NULL DEFAULT 0,
            status TEXT NOT NULL,
            resolution TEXT NOT NULL DEFAULT '',
            resolution_note TEXT NOT NULL DEFAULT '',
            resolved_utc TEXT,
            created_utc TEXT NOT NULL,
            updated_utc TEXT NOT NULL,
            UNIQUE (entity_type, entity_key, status)
        );
        CREATE TABLE IF NOT EXISTS sync_events (
            id INTEGER PRIMARY KEY,
            event_type TEXT NOT NULL,
            encrypted_payload TEXT NOT NULL,
            created_utc TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS vehicle_creation_intents (
            scope_hash TEXT NOT NULL,
            operation_key TEXT NOT NULL,
            order_hash TEXT NOT NULL,
            draft_hash TEXT NOT NULL,
            prepared_hash TEXT,
            acknowledged_vehicle_id INTEGER,
            encrypted_json TEXT NOT NULL,
            created_utc TEXT NOT NULL,
            updated_utc TEXT NOT NULL,
            PRIMARY KEY (scope_hash, operation_key)
        );
        CREATE TABLE IF NOT EXISTS vehicle_notes (
            id INTEGER PRIMARY KEY,
            vehicle_key TEXT NOT NULL,
            encrypted_note TEXT NOT NULL,
            created_utc TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS vehicle_profiles (
            vehicle_id INTEGER PRIMARY KEY,
            profile_key TEXT NOT NULL,
            display_name TEXT NOT NULL,
            updated_utc TEXT NOT NULL
        );
        """;
}
