CREATE TABLE WebUsers (
    UserName nvarchar(50) PRIMARY KEY,
    Password nvarchar(100),
    Security_Stamp nvarchar(100)
);

CREATE TABLE Keys (
    id int IDENTITY(1,1) PRIMARY KEY,
    customer_name nvarchar(100),
    license_key nvarchar(100),
    start_date datetime,
    end_date datetime,
    security_stamp nvarchar(100),
    mac nvarchar(50),
    status nvarchar(50),
    software_name nvarchar(100),
    remaining_days int
);
