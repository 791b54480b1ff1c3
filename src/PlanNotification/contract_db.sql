-- contract_db: the tables and columns that PlanNotification reads.
create table if not exists employee (
    emp_id int primary key,
    emp_name varchar(100) not null,
    email varchar(100) not null,
    position varchar(100) not null,
    subscribe int not null default 0
);

create table if not exists company (
    company_id int primary key,
    company_name varchar(100) not null
);

create table if not exists branch (
    branch_id int primary key,
    branch_name varchar(100) not null
);

create table if not exists contract (
    contract_no varchar(50) primary key,
    first_party int not null,
    other_party varchar(100) not null,
    description varchar(255),
    exp_date date not null,
    requestor int not null,
    req_2 int,
    tog varchar(100),
    est_value int,
    status int not null default 0
);

create table if not exists license (
    license_no varchar(50) primary key,
    license_name varchar(100) not null,
    company_id int not null,
    branch_id int not null,
    issued_by varchar(100) not null,
    description varchar(255) not null,
    issued_date date not null,
    exp_date date not null,
    status int not null default 0
);
