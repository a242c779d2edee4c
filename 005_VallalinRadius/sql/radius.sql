-- Schema of the radius database tables Vallalin.Radius maps (Dal/DB/Maps): the FreeRADIUS nas and radcheck tables.
CREATE TABLE IF NOT EXISTS nas (
	id serial PRIMARY KEY,
	nasname text NOT NULL,
	shortname text NOT NULL,
	type text NOT NULL DEFAULT 'other',
	ports integer,
	secret text NOT NULL,
	server text,
	community text,
	description text
);
CREATE INDEX IF NOT EXISTS nas_nasname ON nas (nasname);

CREATE TABLE IF NOT EXISTS radcheck (
	id serial PRIMARY KEY,
	username text NOT NULL DEFAULT '',
	attribute text NOT NULL DEFAULT '',
	op varchar(2) NOT NULL DEFAULT '==',
	value text NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS radcheck_username ON radcheck (username, attribute);
