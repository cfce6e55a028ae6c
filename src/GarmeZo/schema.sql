-- The plant database: the tables and columns that the service reads and writes.
CREATE TABLE opto (
	id int IDENTITY(1,1) PRIMARY KEY,
	program varchar(20) NULL
);

CREATE TABLE workcntr (
	id int IDENTITY(1,1) PRIMARY KEY,
	workcenter varchar(8) NOT NULL,
	group_name varchar(8) NULL,
	machine varchar(8) NULL,
	descript varchar(30) NULL,
	mfg_root varchar(8) NULL,
	mfg_proc varchar(2) NULL,
	direct bit NULL,
	conversion float NULL,
	shiftstart int NULL,
	shiftlen int NULL
);
CREATE INDEX ix_workcntr_workcenter ON workcntr (workcenter);

CREATE TABLE workschd (
	id int IDENTITY(1,1) PRIMARY KEY,
	workcenter varchar(8) NOT NULL,
	priority int NULL,
	mfg_root varchar(8) NOT NULL,
	mfg_proc varchar(2) NOT NULL,
	coating varchar(10) NULL,
	lub varchar(10) NULL,
	temp varchar(10) NULL,
	diameter float NULL,
	package varchar(10) NULL,
	tolerance float NULL,
	strand float NULL,
	qty_tot float NULL,
	comments varchar(35) NULL,
	sdate datetime NULL,
	stime int NULL,
	status varchar(3) NULL,
	reason varchar(35) NULL,
	act_count int NULL,
	tot_count int NULL,
	count int NULL
);
CREATE INDEX ix_workschd_job ON workschd (workcenter, mfg_root, mfg_proc);

CREATE TABLE workdata (
	id int IDENTITY(1,1) PRIMARY KEY,
	workcenter varchar(8) NULL,
	mfg_root varchar(8) NULL,
	mfg_proc varchar(2) NULL,
	sdate datetime NULL,
	stime int NULL,
	edate datetime NULL,
	etime int NULL,
	status varchar(3) NULL,
	count int NULL,
	weight float NULL,
	reason varchar(35) NULL
);

CREATE TABLE employee (
	id int IDENTITY(1,1) PRIMARY KEY,
	emp_id varchar(4) NOT NULL,
	first_name varchar(20) NULL,
	last_name varchar(30) NULL,
	date datetime NULL,
	shift varchar(2) NULL,
	workcenter varchar(8) NULL,
	direct bit NULL,
	stime int NULL,
	etime int NULL
);
CREATE UNIQUE INDEX ix_employee_emp_id ON employee (emp_id);

CREATE TABLE shifts (
	id int IDENTITY(1,1) PRIMARY KEY,
	shift varchar(2) NOT NULL,
	stime int NULL,
	etime int NULL
);

CREATE TABLE schedule (
	id int IDENTITY(1,1) PRIMARY KEY,
	emp_id varchar(4) NOT NULL,
	date datetime NULL,
	shift varchar(2) NULL,
	workcenter varchar(8) NULL
);

CREATE TABLE data (
	id int IDENTITY(1,1) PRIMARY KEY,
	emp_id varchar(4) NOT NULL,
	date datetime NULL,
	shift varchar(2) NULL,
	workcenter varchar(8) NULL,
	direct bit NULL,
	jobclass varchar(1) NULL,
	stime int NULL,
	etime int NULL
);

CREATE TABLE empmsgs (
	id int IDENTITY(1,1) PRIMARY KEY,
	sent_from varchar(4) NULL,
	sent_date datetime NULL,
	sent_to varchar(4) NULL,
	message varchar(35) NULL,
	read_date datetime NULL
);

CREATE TABLE jobe (
	id int IDENTITY(1,1) PRIMARY KEY,
	mfg_root varchar(8) NOT NULL,
	qty_order float NULL,
	heat varchar(12) NULL,
	ctry_orig varchar(15) NULL,
	item varchar(15) NULL
);

CREATE TABLE routee (
	id int IDENTITY(1,1) PRIMARY KEY,
	mfg_root varchar(8) NOT NULL,
	mfg_proc varchar(2) NOT NULL,
	workcenter varchar(8) NULL,
	qty_in float NULL,
	qty_out float NULL,
	qty_done float NULL,
	rtext1 varchar(60) NULL, rtext2 varchar(60) NULL, rtext3 varchar(60) NULL, rtext4 varchar(60) NULL,
	rtext5 varchar(60) NULL, rtext6 varchar(60) NULL, rtext7 varchar(60) NULL, rtext8 varchar(60) NULL,
	rtext9 varchar(60) NULL, rtext10 varchar(60) NULL, rtext11 varchar(60) NULL, rtext12 varchar(60) NULL,
	rtext13 varchar(60) NULL, rtext14 varchar(60) NULL
);

CREATE TABLE reasons (
	id int IDENTITY(1,1) PRIMARY KEY,
	code varchar(3) NOT NULL,
	reason varchar(35) NULL
);

CREATE TABLE download (
	id int IDENTITY(1,1) PRIMARY KEY
);
