CREATE TABLE IF NOT EXISTS usergroup_businesskey (
  groupid INT NOT NULL,
  businesskey VARCHAR(100) NOT NULL,
  PRIMARY KEY (groupid, businesskey)
);

CREATE TABLE IF NOT EXISTS usergroup_locationkey (
  groupid INT NOT NULL,
  businesskey VARCHAR(100) NOT NULL,
  locationkey VARCHAR(100) NOT NULL,
  PRIMARY KEY (groupid, businesskey, locationkey)
);

DROP PROCEDURE IF EXISTS SPCHAT_API_USER_ADD;
DROP PROCEDURE IF EXISTS SPCHAT_API_USER_UPDATE;
DROP PROCEDURE IF EXISTS SPCHAT_API_USER_GET;
DROP PROCEDURE IF EXISTS SPCHAT_API_USERS_GET;
DROP PROCEDURE IF EXISTS SPCHAT_API_USERS_SEARCH;

DELIMITER //

CREATE PROCEDURE SPCHAT_API_USER_ADD(
  IN GROUPID INT,
  IN TEAMID INT,
  IN LOGINID VARCHAR(200),
  IN EMAIL VARCHAR(250),
  IN FIRSTNAME VARCHAR(100),
  IN LASTNAME VARCHAR(100),
  IN BUSINESSKEY VARCHAR(100),
  IN LOCATIONKEY VARCHAR(100),
  IN ISACCEPTCHATS TINYINT,
  IN REQTIME DATETIME,
  OUT RETVAL INT,
  OUT USERID INT)
BEGIN
  SET USERID = 0;
  IF EXISTS (SELECT 1 FROM users u WHERE u.groupid = GROUPID AND u.loginid = LOGINID) THEN
    SET RETVAL = 101;
  ELSEIF NOT EXISTS (SELECT 1 FROM usergroup_businesskey b WHERE b.groupid = GROUPID AND b.businesskey = BUSINESSKEY) THEN
    SET RETVAL = 102;
  ELSEIF LOCATIONKEY <> BUSINESSKEY AND NOT EXISTS (SELECT 1 FROM usergroup_locationkey l WHERE l.groupid = GROUPID AND l.businesskey = BUSINESSKEY AND l.locationkey = LOCATIONKEY) THEN
    SET RETVAL = 103;
  ELSEIF EXISTS (SELECT 1 FROM users u WHERE u.groupid = GROUPID AND u.email = EMAIL) THEN
    SET RETVAL = 104;
  ELSE
    INSERT INTO users (groupid, loginid, email, firstname, lastname, businesskey, locationkey, isacceptchats, status, date_create)
    VALUES (GROUPID, LOGINID, EMAIL, FIRSTNAME, LASTNAME, BUSINESSKEY, LOCATIONKEY, ISACCEPTCHATS, 0, REQTIME);
    SET USERID = LAST_INSERT_ID();
    INSERT INTO team_user (teamid, userid, haschatrole) VALUES (TEAMID, USERID, 1);
    SET RETVAL = 100;
  END IF;
END //

CREATE PROCEDURE SPCHAT_API_USER_UPDATE(
  IN GROUPID INT,
  IN TEAMID INT,
  IN USERID INT,
  IN BUSINESSKEY VARCHAR(100),
  IN LOCATIONKEY VARCHAR(100),
  IN ISACCEPTCHATS TINYINT,
  OUT RETVAL INT)
BEGIN
  IF NOT EXISTS (SELECT 1 FROM users u JOIN team_user tu ON tu.userid = u.userid
                 WHERE u.userid = USERID AND u.groupid = GROUPID AND tu.teamid = TEAMID) THEN
    SET RETVAL = 101;
  ELSEIF NOT EXISTS (SELECT 1 FROM usergroup_businesskey b WHERE b.groupid = GROUPID AND b.businesskey = BUSINESSKEY) THEN
    SET RETVAL = 102;
  ELSEIF LOCATIONKEY <> BUSINESSKEY AND NOT EXISTS (SELECT 1 FROM usergroup_locationkey l WHERE l.groupid = GROUPID AND l.businesskey = BUSINESSKEY AND l.locationkey = LOCATIONKEY) THEN
    SET RETVAL = 103;
  ELSE
    UPDATE users u
    SET u.businesskey = BUSINESSKEY, u.locationkey = LOCATIONKEY, u.isacceptchats = IFNULL(ISACCEPTCHATS, u.isacceptchats)
    WHERE u.userid = USERID;
    SET RETVAL = 100;
  END IF;
END //

CREATE PROCEDURE SPCHAT_API_USER_GET(
  IN TEAMID INT,
  IN USERID INT)
BEGIN
  SELECT u.userid, u.loginid, u.firstname, u.lastname, u.email, u.businesskey, u.locationkey, u.isacceptchats, u.status
  FROM users u JOIN team_user tu ON tu.userid = u.userid
  WHERE tu.teamid = TEAMID AND u.userid = USERID;
END //

CREATE PROCEDURE SPCHAT_API_USERS_GET(
  IN TEAMID INT,
  IN ISACCEPTCHATS TINYINT,
  IN STATUS INT)
BEGIN
  SELECT u.userid, u.loginid, u.firstname, u.lastname, u.email, u.businesskey, u.locationkey, u.isacceptchats, u.status
  FROM users u JOIN team_user tu ON tu.userid = u.userid
  WHERE tu.teamid = TEAMID
    AND (ISACCEPTCHATS IS NULL OR u.isacceptchats = ISACCEPTCHATS)
    AND (STATUS IS NULL OR u.status = STATUS)
  ORDER BY u.userid;
END //

CREATE PROCEDURE SPCHAT_API_USERS_SEARCH(
  IN TEAMID INT,
  IN PAGESIZE INT,
  IN PAGE INT,
  IN WHERECLAUSE TEXT)
BEGIN
  DECLARE v_from TEXT;
  SET SESSION sql_mode = CONCAT(@@sql_mode, ',NO_BACKSLASH_ESCAPES');
  SET v_from = CONCAT(' FROM users u JOIN team_user tu ON tu.userid = u.userid WHERE tu.teamid = ', TEAMID,
                      IF(IFNULL(WHERECLAUSE, '') = '', '', CONCAT(' AND (', WHERECLAUSE, ')')));
  SET @users_sql = CONCAT('SELECT u.userid, u.loginid, u.firstname, u.lastname, u.email, u.businesskey, u.locationkey, u.isacceptchats, u.status',
                          v_from, ' ORDER BY u.userid LIMIT ', PAGESIZE, ' OFFSET ', (PAGE - 1) * PAGESIZE);
  PREPARE users_stmt FROM @users_sql;
  EXECUTE users_stmt;
  DEALLOCATE PREPARE users_stmt;
  SET @users_sql = CONCAT('SELECT COUNT(*) AS totalcount', v_from);
  PREPARE users_stmt FROM @users_sql;
  EXECUTE users_stmt;
  DEALLOCATE PREPARE users_stmt;
END //

DELIMITER ;
