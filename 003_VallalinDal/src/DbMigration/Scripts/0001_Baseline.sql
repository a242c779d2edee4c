-- Baseline schema of the Vallalin database (raltevex): the tables the entities in DB/Entities map,
-- their join tables, the tables the repositories' own SQL uses, and the data history.
-- Ids with generator "sequence" draw from hibernate_sequence; host_configuration and
-- device_model_attribute take theirs from their own sequences (HostConfigurationRepository,
-- DeviceModelAttributeRepository); the other ids are assigned by the code.

CREATE SEQUENCE hibernate_sequence;

CREATE TABLE api_object_block (
    id integer NOT NULL,
    block_json text,
    name varchar(255),
    start_index integer,
    end_index integer,
    is_array boolean,
    may_be_processed boolean,
    description text,
    profile_id integer,
    has_string_index boolean,
    PRIMARY KEY (id)
);

CREATE TABLE api_variable (
    id integer NOT NULL,
    var_json text,
    name text,
    nature text,
    description text,
    data_type text,
    value_ok text,
    dimension text,
    auto_generate boolean,
    use_different_mapping boolean,
    api_object_block_id integer,
    PRIMARY KEY (id)
);

CREATE TABLE app_version (
    id integer NOT NULL,
    value text,
    PRIMARY KEY (id)
);

CREATE TABLE attachments (
    id bigint NOT NULL,
    name text,
    ext text,
    data bytea,
    PRIMARY KEY (id)
);

CREATE TABLE catalogs (
    id integer NOT NULL,
    name varchar(512),
    parent_id integer,
    inherit_parent_permissions boolean NOT NULL,
    PRIMARY KEY (id)
);

CREATE TABLE custom_data (
    id integer NOT NULL,
    entry text NOT NULL UNIQUE,
    PRIMARY KEY (id)
);

CREATE TABLE device_model_image (
    id integer NOT NULL,
    img_kind text NOT NULL,
    device_model_id integer,
    img_name text NOT NULL,
    img_ext text NOT NULL,
    img_data bytea,
    PRIMARY KEY (id)
);

CREATE TABLE device_model_parameter (
    id bigint NOT NULL,
    block_id integer,
    variable_id integer,
    index integer,
    string_index text,
    host_id integer,
    missed boolean,
    PRIMARY KEY (id)
);

CREATE TABLE device_profile (
    id integer NOT NULL,
    profile_json text,
    model_id integer,
    name text,
    commitId text,
    protocols text,
    passive_chassis boolean,
    PRIMARY KEY (id)
);

CREATE TABLE device_model_attribute (
    id serial NOT NULL,
    device_model_id integer,
    name text NOT NULL,
    type text NOT NULL,
    value text NOT NULL,
    PRIMARY KEY (id)
);

CREATE TABLE device_model (
    id bigint NOT NULL,
    model_json text,
    name text,
    description text,
    half_unit boolean,
    is_blade boolean,
    units integer,
    host_type integer,
    commitId text,
    data_source text NOT NULL,
    has_jbods boolean NOT NULL,
    netapp_api text,
    require_license boolean,
    chassisType text,
    slots text,
    blocks text,
    form_factor text,
    show_monitoring_card boolean,
    PRIMARY KEY (id)
);

CREATE TABLE domains (
    id integer NOT NULL,
    name text NOT NULL,
    fqdn text NOT NULL,
    address text NOT NULL,
    port integer NOT NULL,
    username text NOT NULL,
    password text,
    basedn text,
    description text,
    user_class_name text NOT NULL,
    user_filter text,
    uniqueid_attribute_name text NOT NULL,
    fullname_attribute_name text NOT NULL,
    ldap_user_lookup_attribute_name text,
    ad_user_lookup_upn_attribute_name text,
    ad_user_lookup_san_attribute_name text,
    autocreate_user boolean NOT NULL,
    type integer,
    is_disabled boolean NOT NULL,
    is_default boolean NOT NULL,
    guid uuid,
    PRIMARY KEY (id)
);

CREATE TABLE domain_groups (
    id integer NOT NULL,
    domain_id integer NOT NULL,
    group_name text NOT NULL,
    role_id text NOT NULL,
    PRIMARY KEY (id)
);

CREATE TABLE domain_types (
    id integer NOT NULL,
    name text NOT NULL,
    user_class_name_default text NOT NULL,
    user_filter_default text,
    uniqueid_attribute_name_default text NOT NULL,
    fullname_attribute_name_default text NOT NULL,
    ldap_user_lookup_attribute_name_default text,
    ad_user_lookup_upn_attribute_name_default text,
    ad_user_lookup_san_attribute_name_default text,
    PRIMARY KEY (id)
);

CREATE TABLE email_messages (
    id integer NOT NULL,
    subject varchar(256),
    body text,
    mail_to varchar(256) NOT NULL,
    status text NOT NULL,
    try_count integer NOT NULL,
    next_try_time timestamp,
    sent_time timestamp,
    last_try_time timestamp,
    is_body_html boolean NOT NULL,
    create_date timestamp NOT NULL,
    attachment_id bigint,
    PRIMARY KEY (id)
);

CREATE TABLE entity_type (
    id integer NOT NULL,
    name text,
    PRIMARY KEY (id)
);

CREATE TABLE firmware_update_task (
    id text NOT NULL,
    host_id integer NOT NULL,
    status text NOT NULL,
    firmware_update_file_name text NOT NULL,
    firmware_update_create_date text NOT NULL,
    firmware_update_description text NOT NULL,
    firmware_update_version text NOT NULL,
    create_date_utc timestamp NOT NULL,
    firmware_update_timestamp text NOT NULL,
    firmware_update_ref text NOT NULL,
    PRIMARY KEY (id)
);

CREATE TABLE group_attribute (
    id integer NOT NULL,
    name varchar(255) NOT NULL,
    value varchar(2048),
    type text NOT NULL,
    group_id integer,
    PRIMARY KEY (id)
);

CREATE TABLE groups (
    id integer NOT NULL,
    name text NOT NULL,
    description text,
    group_type_id integer,
    guid uuid,
    PRIMARY KEY (id)
);

CREATE TABLE group_note (
    id bigint NOT NULL,
    group_id integer,
    user_id integer,
    create_date timestamp,
    update_date timestamp,
    note varchar(2048) NOT NULL,
    PRIMARY KEY (id)
);

CREATE TABLE group_note_migration (
    id integer NOT NULL,
    PRIMARY KEY (id)
);

CREATE TABLE group_type (
    id integer NOT NULL,
    name text,
    description text,
    PRIMARY KEY (id)
);

CREATE TABLE host_additional_attribute (
    id bigint NOT NULL,
    name text NOT NULL,
    value text NOT NULL,
    host_id integer NOT NULL,
    PRIMARY KEY (id)
);

CREATE TABLE host_attribute (
    id integer NOT NULL,
    host_id integer,
    name text NOT NULL,
    type text NOT NULL,
    value text,
    from_profile boolean NOT NULL,
    title text,
    required boolean,
    source_var text,
    PRIMARY KEY (id)
);

CREATE TABLE host_configuration (
    id bigserial NOT NULL,
    host_id integer,
    device_model_parameter_id bigint,
    parameter_id bigint,
    reference_value text,
    current_value text,
    change_date timestamp,
    last_date timestamp,
    status text,
    PRIMARY KEY (id)
);

CREATE TABLE host_data (
    id integer NOT NULL,
    host_id integer,
    data text,
    upload_date timestamp NOT NULL,
    processed_date timestamp,
    is_processed boolean NOT NULL,
    PRIMARY KEY (id)
);

CREATE TABLE hosts (
    id integer NOT NULL,
    ip text,
    name text,
    description text,
    device_mode text,
    model_id bigint,
    host_type_id integer,
    integration_account_id integer,
    management_login text,
    management_password text,
    snmp_community text,
    snmp_version text,
    serial_number text,
    santricity_ip text,
    storage_system_id text,
    rack_id bigint,
    position_in_rack bigint,
    position_in_unit text,
    parent_host_id integer,
    controller_ip2 text,
    wwn text,
    tray_ref text,
    slot text,
    time_diff_ms bigint,
    diff_update_time timestamp,
    protocol text,
    catalog_id integer,
    owner_id integer,
    error_compensation boolean,
    is_licensed boolean,
    is_imported boolean,
    inherit_catalog_permissions boolean NOT NULL,
    track_reference_config boolean NOT NULL,
    netapp_option text,
    guid uuid,
    mac varchar(20),
    mac2 varchar(20),
    profile_id integer,
    warranty_id integer,
    state text,
    do_not_monitor_start timestamp,
    do_not_monitor_duration_mins integer,
    is_deleted boolean NOT NULL,
    device_guid uuid,
    state_decription text,
    os_version text,
    manual_serial_number text,
    activation_status text,
    agent_state text,
    last_metrics timestamp,
    PRIMARY KEY (id)
);

CREATE TABLE host_event (
    id integer NOT NULL,
    host_id integer,
    sensor text,
    host_status integer,
    message text,
    create_date timestamp,
    host_date timestamp,
    attachment_id bigint,
    type integer,
    parameter_code text,
    active_parameter_id boolean,
    name text,
    description text,
    severity integer NOT NULL DEFAULT 0,
    severity_str text,
    initiator_id integer,
    initiator_ip text,
    PRIMARY KEY (id)
);

CREATE TABLE host_management_password_encryption (
    id integer NOT NULL,
    PRIMARY KEY (id)
);

CREATE TABLE host_owner_migration (
    id integer NOT NULL,
    PRIMARY KEY (id)
);

CREATE TABLE host_sensor (
    id bigint NOT NULL,
    host_id integer,
    parameter_id bigint,
    current_value text,
    state text,
    change_date timestamp,
    PRIMARY KEY (id)
);

CREATE TABLE host_settings_task (
    id integer NOT NULL,
    action text NOT NULL,
    PRIMARY KEY (id)
);

CREATE TABLE host_type (
    id integer NOT NULL,
    name text,
    display_name text,
    PRIMARY KEY (id)
);

CREATE TABLE id_map (
    type_id integer NOT NULL,
    numeric_id bigint NOT NULL,
    global_unique_id text,
    PRIMARY KEY (type_id, numeric_id)
);

CREATE TABLE integration_account (
    id integer NOT NULL,
    name varchar(50) NOT NULL,
    login varchar(15) NOT NULL,
    password varchar(50) NOT NULL,
    description varchar(500),
    guid uuid,
    PRIMARY KEY (id)
);

CREATE TABLE json_encryption (
    id integer NOT NULL,
    PRIMARY KEY (id)
);

CREATE TABLE legacy_subscription (
    id integer NOT NULL,
    type text,
    user_id integer,
    host_id integer,
    group_id integer,
    PRIMARY KEY (id)
);

CREATE TABLE legacy_subscription_migration (
    id integer NOT NULL,
    PRIMARY KEY (id)
);

CREATE TABLE auth_user (
    id integer NOT NULL,
    username text NOT NULL,
    password text NOT NULL,
    is_superuser boolean NOT NULL,
    name text,
    email text NOT NULL,
    is_admin boolean NOT NULL,
    phone text,
    create_date timestamp,
    enable_telegram_sending boolean,
    enable_email_sending boolean,
    telegram_user_id integer,
    PRIMARY KEY (id)
);

CREATE TABLE legacy_user_migration (
    id integer NOT NULL,
    PRIMARY KEY (id)
);

CREATE TABLE license_agents (
    id integer NOT NULL,
    serial_number text,
    activation_date timestamp,
    is_activated boolean,
    mac text,
    uid uuid,
    manual_serial_number text,
    license_id integer,
    PRIMARY KEY (id)
);

CREATE TABLE license (
    id text NOT NULL,
    value text,
    PRIMARY KEY (id)
);

CREATE TABLE network_storage (
    id bigint NOT NULL,
    server text,
    path text,
    login text,
    password text,
    PRIMARY KEY (id)
);

CREATE TABLE notification_alert (
    id integer NOT NULL,
    host_id integer NOT NULL,
    last_modified_date timestamp NOT NULL,
    alerts text NOT NULL,
    finished boolean NOT NULL,
    PRIMARY KEY (id)
);

CREATE TABLE parameters (
    id bigint NOT NULL,
    variable_id bigint,
    index integer,
    PRIMARY KEY (id)
);

CREATE TABLE permission_migration (
    id integer NOT NULL,
    PRIMARY KEY (id)
);

CREATE TABLE prepare_system (
    id bigint NOT NULL,
    value boolean,
    PRIMARY KEY (id)
);

CREATE TABLE prev_version (
    id bigint NOT NULL,
    value text,
    update_in_progress boolean,
    PRIMARY KEY (id)
);

CREATE TABLE schedule (
    id integer NOT NULL,
    name varchar(80) NOT NULL,
    command text NOT NULL,
    from_date timestamp NOT NULL,
    to_date timestamp,
    start_time timestamp NOT NULL,
    last_start_time timestamp,
    active_days text,
    frequency text NOT NULL,
    state text NOT NULL,
    description varchar(250),
    degree_of_parallelism integer,
    firmware_update_ref text,
    script_text text,
    script_type text,
    PRIMARY KEY (id)
);

CREATE TABLE schedule_event (
    id integer NOT NULL,
    short_description text NOT NULL,
    schedule_id integer NOT NULL,
    description text NOT NULL,
    create_date timestamp NOT NULL,
    host_date timestamp,
    status text,
    attachment_id bigint,
    PRIMARY KEY (id)
);

CREATE TABLE sensors_range (
    id integer NOT NULL,
    host_id integer,
    variable_id integer,
    rule text,
    warning_min_auto double precision,
    warning_max_auto double precision,
    critical_min_auto double precision,
    critical_max_auto double precision,
    warning_min_manual double precision,
    warning_max_manual double precision,
    critical_min_manual double precision,
    critical_max_manual double precision,
    var_id bigint,
    PRIMARY KEY (id)
);

CREATE TABLE settings (
    key text NOT NULL,
    value text,
    PRIMARY KEY (key)
);

CREATE TABLE subscriptions (
    id integer NOT NULL,
    name varchar(80),
    channels text,
    events text,
    creator_id integer,
    editable boolean,
    PRIMARY KEY (id)
);

CREATE TABLE subscription_migration (
    id integer NOT NULL,
    PRIMARY KEY (id)
);

CREATE TABLE super_user_password_changed (
    id integer NOT NULL,
    PRIMARY KEY (id)
);

CREATE TABLE system_event (
    id integer NOT NULL,
    create_date_utc timestamp NOT NULL,
    code text NOT NULL,
    name text,
    severity integer NOT NULL,
    description text,
    initiator_id integer,
    initiator_ip text,
    read boolean NOT NULL,
    PRIMARY KEY (id)
);

CREATE TABLE telegram_messages (
    id integer NOT NULL,
    user_id integer,
    text text,
    status text,
    additional text,
    create_date timestamp NOT NULL,
    PRIMARY KEY (id)
);

CREATE TABLE telegram_migration (
    id integer NOT NULL,
    PRIMARY KEY (id)
);

CREATE TABLE user_phone_number_updated (
    id integer NOT NULL,
    PRIMARY KEY (id)
);

CREATE TABLE variables (
    id bigint NOT NULL,
    scope text,
    global_unique_id text,
    create_date timestamp,
    update_date timestamp,
    units text,
    type text,
    description text,
    border_conditions boolean,
    PRIMARY KEY (id)
);

CREATE TABLE version_update (
    id bigint NOT NULL,
    in_progress boolean,
    PRIMARY KEY (id)
);

CREATE TABLE warranties (
    id integer NOT NULL,
    serial_number text,
    program_id integer,
    plan text,
    start_date timestamp,
    finish_date timestamp,
    last_synchronize_date timestamp NOT NULL,
    warranty text NOT NULL,
    up_to_date boolean NOT NULL,
    call_home text NOT NULL,
    PRIMARY KEY (id)
);

ALTER TABLE hosts ADD CONSTRAINT fk_integration_account_id FOREIGN KEY (integration_account_id) REFERENCES integration_account (id);

CREATE TABLE group_hosts (
    group_id integer NOT NULL REFERENCES groups (id),
    host_id integer NOT NULL REFERENCES hosts (id) ON DELETE CASCADE,
    PRIMARY KEY (group_id, host_id)
);

CREATE TABLE group_type_host_type (
    group_type_id integer NOT NULL REFERENCES group_type (id),
    host_type_id integer NOT NULL REFERENCES host_type (id),
    PRIMARY KEY (group_type_id, host_type_id)
);

CREATE TABLE schedule_host (
    schedule_id integer NOT NULL REFERENCES schedule (id),
    host_id integer NOT NULL REFERENCES hosts (id),
    PRIMARY KEY (schedule_id, host_id)
);

CREATE TABLE subscription_host (
    subscription_id integer NOT NULL REFERENCES subscriptions (id),
    host_id integer NOT NULL REFERENCES hosts (id) ON DELETE CASCADE,
    PRIMARY KEY (subscription_id, host_id)
);

CREATE TABLE subscription_group (
    subscription_id integer NOT NULL REFERENCES subscriptions (id),
    group_id integer NOT NULL REFERENCES groups (id) ON DELETE CASCADE,
    PRIMARY KEY (subscription_id, group_id)
);

-- Readings of host parameters over time (DataHistoryRepository), in UTC.
CREATE TABLE data_history (
    host_id integer NOT NULL,
    parameter_id bigint NOT NULL,
    ts timestamp NOT NULL,
    value double precision NOT NULL
);
CREATE INDEX data_history_host_parameter_ts_idx ON data_history (host_id, parameter_id, ts);

CREATE INDEX global_unique_id_idx ON id_map (global_unique_id);

-- Users of the web application, as the repositories' SQL reads them (AppUserRepository,
-- DomainRepository, SubscriptionRepository).
CREATE SEQUENCE user_legacy_integer_id;

CREATE TABLE aspnet_users (
    id text NOT NULL,
    user_name text,
    email text,
    PRIMARY KEY (id)
);

CREATE TABLE app_users (
    id text NOT NULL REFERENCES aspnet_users (id) ON DELETE CASCADE,
    legacy_id integer NOT NULL DEFAULT nextval('user_legacy_integer_id') UNIQUE,
    domain integer,
    telegram_user_id bigint,
    create_date timestamp NOT NULL DEFAULT (now() AT TIME ZONE 'UTC'),
    update_date timestamp,
    is_deleted boolean NOT NULL DEFAULT false,
    PRIMARY KEY (id)
);

CREATE TABLE users_subscriptions (
    user_id integer NOT NULL,
    subscription_id integer NOT NULL REFERENCES subscriptions (id) ON DELETE CASCADE,
    PRIMARY KEY (user_id, subscription_id)
);

-- The root of the catalog tree (Vallalin.Common.Types.RootCatalog).
INSERT INTO catalogs (id, name, parent_id, inherit_parent_permissions) VALUES (1, 'Root', NULL, true);
-- The entity types of the id map (Vallalin.Common.Types.EntityTypeId).
INSERT INTO entity_type (id, name) VALUES (1, 'Model'), (2, 'Profile'), (3, 'Block'), (4, 'Variable');
-- The host types the code names (Vallalin.Dal.DB.HostTypeNames).
INSERT INTO host_type (id, name, display_name) VALUES (1, 'server', 'Server'), (2, 'storage', 'Storage'),
    (3, 'switch', 'Switch'), (4, 'jbod', 'JBOD'), (5, 'software', 'Software');
-- The rack group type (Vallalin.Common.Types.GroupConstants.Rack) and the host types that stand in a rack.
INSERT INTO group_type (id, name) VALUES (1, 'rack');
INSERT INTO group_type_host_type (group_type_id, host_type_id) VALUES (1, 1), (1, 2), (1, 3), (1, 4);
SELECT setval('hibernate_sequence', 1);
